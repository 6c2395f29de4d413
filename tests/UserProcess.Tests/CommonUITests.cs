using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Plugin.UserProcess;
using Torritix.Client.Framework.UXLib.Dialogs;
using Xunit;

namespace Torritix.Client.Framework.UserProcess.Tests
{
    /// <summary>The CommonUI plugin's requests; the dialogs run one after another (Mono crashed on two first windows at once).</summary>
    public class CommonUITests
    {
        /// <summary>
        /// The answer is a serialized ToasterMsgResponse that carries the dialog's result and the
        /// request's Tag back.
        /// </summary>
        [Fact]
        public void ToasterAnswersWithTheResultAndTagAndInvalidXmlShowsNothing()
        {
            var plugin = new FakeDialogsPlugin();
            string request = XmlHelper.SerializeObject(new ToasterMsgRequest { Title = "Title", Message = "Message", Tag = "tag-1" });

            var response = (ToasterMsgResponse)XmlHelper.DeserializeObject(typeof(ToasterMsgResponse), (string)Send(plugin, UserRequest.DisplayToasterMessage, request, null));

            Assert.Equal(ToasterResult.Accepted, response.Result);
            Assert.Equal("tag-1", response.Tag);
            // XML of another type yields null and shows no dialog, so Shown must still be 1
            // afterwards.
            Assert.Null(Send(plugin, UserRequest.DisplayToasterMessage, "<RebootSettings />", null));
            Assert.Equal(1, plugin.Shown);
        }

        [Fact]
        public void AMessageBoxWithoutHeaderShowsNothing()
        {
            var plugin = new FakeDialogsPlugin();
            // An empty header is expected to show nothing, so Shown stays 0.
            Send(plugin, UserRequest.DisplayMessageBox, "", "Body");
            Assert.Equal(0, plugin.Shown);
        }

        [Fact]
        public void ASecondLockWhileOneShowsIsDropped()
        {
            var plugin = new FakeDialogsPlugin();
            // Release starts set so that other tests' dialogs return at once; reset here, the
            // first lock dialog blocks in ShowDialog.
            plugin.Release.Reset();
            var first = new Thread(() => Send(plugin, UserRequest.LockSystem, "Locking", 30));
            first.Start();
            Wait.For(() => plugin.Shown == 1, "the first lock dialog");

            // Sent on the test thread while the first dialog still blocks. If it were shown, Shown
            // would be 2 and this call would block until the 30 s wait in ShowDialog ran out.
            Send(plugin, UserRequest.LockSystem, "Locking", 30);
            plugin.Release.Set();
            first.Join();
            Assert.Equal(1, plugin.Shown);
        }

        [Theory]
        [InlineData(UserRequest.DisplayMessageBox, "Header", UserRequest.CloseMessageBox)]
        [InlineData(UserRequest.Reboot, "<RebootSettings><Timeout>30</Timeout></RebootSettings>", UserRequest.CancelReboot)]
        public void AMessageBoxOrRestartNoticeClosesFromAnotherThread(UserRequest show, string param1, UserRequest close)
        {
            // The real dialogs are used here, so they need an STA thread and canShowUI forced on.
            var plugin = CanShowUI(new BaseUserProcessPlugin(CreateUserProcess()));
            Exception error = null;
            Thread shown = ShowOnStaThread(() => error = Record.Exception(() => Send(plugin, show, param1, "Body")));
            // The close request is only sent once a form is visible, so there is a dialog for it
            // to close.
            Wait.For(() => Application.OpenForms.Cast<Form>().Any(form => form.Visible), "the dialog");

            Send(plugin, close, null, null);
            // The 10 s bound turns a dialog that never closes into a failure instead of a hang.
            Assert.True(shown.Join(TimeSpan.FromSeconds(10)));
            Assert.Null(error);
        }

        [Fact]
        public void TheLockCountdownEndsInSystemLock()
        {
            var plugin = CanShowUI(new BaseUserProcessPlugin(CreateUserProcess()));
            string captured = Path.GetTempFileName();
            // A copy of fd 1 is kept so stdout can be put back; the lock's outcome is read from
            // what fd 1 receives.
            int stdout = dup(1);
            using (FileStream capture = File.OpenWrite(captured))
            {
                // dup and dup2 come from libc, so this test only runs on a Unix-like system.
                dup2(capture.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
                // A 1 second countdown lets the lock happen within the 10 s join.
                Assert.True(ShowOnStaThread(() => Send(plugin, UserRequest.LockSystem, "Locking", 1)).Join(TimeSpan.FromSeconds(10)));
                dup2(stdout, 1);
            }

            Assert.Contains("LockWorkStation: workstation locked", File.ReadAllText(captured));
        }

        internal static UserProcess CreateUserProcess()
        {
            return new UserProcess(new AgentConfig(), null, null);
        }

        /// <summary>Mono answers Environment.UserInteractive with a constant false, so the plugin would ignore every request.</summary>
        private static T CanShowUI<T>(T plugin)
            where T : BaseUserProcessPlugin
        {
            // The field is found by name. If it were renamed, GetField returns null and SetValue
            // throws NullReferenceException.
            typeof(BaseUserProcessPlugin).GetField("canShowUI", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, true);
            return plugin;
        }

        private static object Send(BaseUserProcessPlugin plugin, UserRequest request, object param1, object param2)
        {
            return plugin.OnAgentRequestReceived((int)request, param1, param2);
        }

        private static Thread ShowOnStaThread(ThreadStart show)
        {
            var thread = new Thread(show);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        /// <summary>The CommonUI plugin with dialogs that count what they show: a toaster answers OK, each waits for Release.</summary>
        private sealed class FakeDialogsPlugin : BaseUserProcessPlugin
        {
            public FakeDialogsPlugin()
                : base(CreateUserProcess())
            {
                // This runs after the base constructor, so the flag is set before any request
                // arrives.
                CanShowUI(this);
            }

            public int Shown => dialog.Shown;

            public ManualResetEvent Release => dialog.Release;

            private readonly FakeDialog dialog = new();

            protected override IToasterDialog CreateToasterDialog(ToasterMsgRequest request) => dialog;

            protected override IMessageBoxDialog CreateMessageBoxDialog(string prompt, string header, UXDialogButtons buttons) => dialog;

            protected override ILockScreenDialog CreateLockScreenDialog(string prompt, int seconds) => dialog;
        }

        private sealed class FakeDialog : IToasterDialog, IMessageBoxDialog, ILockScreenDialog
        {
            /// <summary>
            /// Starts set, so ShowDialog returns at once unless a test resets it; the wait is
            /// bounded at 30 s.
            /// </summary>
            public readonly ManualResetEvent Release = new(true);

            public int Shown;

            public ToasterResult ToasterResult => ToasterResult.Accepted;

            public DialogResult ShowDialog()
            {
                // Interlocked because the lock test shows dialogs from two threads.
                Interlocked.Increment(ref Shown);
                Release.WaitOne(TimeSpan.FromSeconds(30));
                return DialogResult.OK;
            }

            public void CloseDialog()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
