/*
 * Names the four lifecycle phases a user process can be in.
 */
namespace Torritix.Client.Framework.UserProcess
{
    public enum UserProcessState
    {
        Unknown,
        Starting,
        Running,
        Stopping
    }

}
