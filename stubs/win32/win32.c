/* Stand-in for the two Windows calls Platform makes (kernel32 and user32), built as
 * libkernel32.so and libuser32.so for Mono, which finds them through LD_LIBRARY_PATH. */
#include <stdio.h>
#include <unistd.h>

/* The Unix session of the caller stands for the console session. */
unsigned int WTSGetActiveConsoleSessionId(void)
{
    return (unsigned int)getsid(0);
}

/* Locking a workstation is Windows' own; the stand-in says that it was asked to. */
int LockWorkStation(void)
{
    printf("LockWorkStation: workstation locked\n");
    fflush(stdout);
    return 1;
}
