using Torritix.Client.Framework.UserProcess.Interfaces;
using System;
using System.Security.Principal;
using Torritix.Client.Framework.UXLib.Dialogs;
using System.Threading;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Plugin.UserProcess;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.UserProcess
{
    [PluginInfo(Name = "CommonUI UserProcess Plugin", Version = "1.0", Id = PluginId)]
    public class BaseUserProcessPlugin : IUserProcessPlugin
    {
        public const string PluginId = "{685D032A-D753-4529-9EA9-147F7CF6AE99}";

        #region Privates

        private readonly bool canShowUI;
        private readonly ILog log;

        private IRebootDialog rebootDialog;
        private IMessageBoxDialog messageBoxDialog;
        private ILockScreenDialog lockScreenDialog;

        #endregion Privates

        #region Constructor

        /// <summary>
        /// The manager is used only to create the log; no reference to it is kept.
        /// </summary>
        public BaseUserProcessPlugin(IUserProcess manager)
        {
            log = manager.CreateLog("CommonUI");

            // Read once at construction; when false, every agent request is ignored and null is
            // returned, so a non-interactive session never shows UI.
            canShowUI = Environment.UserInteractive;
        }

        #endregion Constructor

        #region IDisposable

        /// <summary>
        /// IDisposable
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Dialogs are only released on an explicit Dispose; a finalizer pass (disposing false)
            // does nothing.
            if (disposing)
            {
                if (messageBoxDialog != null)
                {
                    messageBoxDialog.Dispose();
                    messageBoxDialog = null;
                }

                if (rebootDialog != null)
                {
                    rebootDialog.Dispose();
                    rebootDialog = null;
                }

                if (lockScreenDialog != null)
                {
                    lockScreenDialog.Dispose();
                    lockScreenDialog = null;
                }
            }
        }

        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable

        #region IUserProcessPlugin

        /// <summary>
        /// IUserProcessPlugin - receive requests from the Admin Agent
        /// </summary>
        /// <param name="request"></param>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        /// <returns></returns>
        public object OnAgentRequestReceived(int request, object param1, object param2)
        {
            object ret = null;

            if (canShowUI)
            {
                // The agent sends a raw int; a value outside UserRequest still casts and falls
                // through to default, which only logs.
                switch ((UserRequest)request)
                {
                    case UserRequest.Reboot:
                        DisplayRebootDialog(param1, param2, false);
                        break;
                    case UserRequest.Shutdown:
                        DisplayRebootDialog(param1, param2, true);
                        break;
                    case UserRequest.CloseMessageBox:
                        CloseMessageBox();
                        break;
                    case UserRequest.CancelReboot:
                        CancelReboot();
                        break;
                    case UserRequest.DisplayMessageBox:
                        DisplayMessageBoxDialog(param1, param2);
                        break;
                    case UserRequest.DisplayToasterMessage:
                        // Only toaster requests return a value; every other request returns null
                        // even when a dialog was shown.
                        ret = DisplayToasterMsg(param1);
                        break;
                    case UserRequest.LockSystem:
                        DisplayLockDialog(param1, param2);
                        break;
                    default:
                        log.Error("unknown user request received - {0}", request);
                        break;
                }
            }

            return ret;
        }

        #endregion IUserProcessPlugin

        #region Privates

        /// <summary>
        /// user mutexes are created in GLOBAL session (e.g. which is session 0). Therefore the active user session id is added so they dont conflict in other user sessions
        /// </summary>

        public static string MessageBoxMutexId => $"Global\\{{CA21558F-9F3D-4EF6-8B07-927CF5464682}}-{Platform.Instance.GetActiveUserSessionId()}";

        /// <summary>
        /// The active session id is appended so each user session gets its own lock mutex, e.g.
        /// "...-2" for session 2.
        /// </summary>
        private static string LockRequiredMutexId => $"Global\\{{54EFA8A7-1018-48B9-9FEB-C0AE37A1D90C}}-{Platform.Instance.GetActiveUserSessionId()}";

        protected virtual ILockScreenDialog CreateLockScreenDialog(string prompt, int seconds)
        {
            return new UXLockScreenDialog(prompt, seconds);
        }

        protected virtual IMessageBoxDialog CreateMessageBoxDialog(string prompt, string header, UXDialogButtons buttons)
        {
            // The buttons argument is ignored and Ok is always passed, so an override is needed
            // for other button sets.
            return new UXMessageBoxDialog(prompt, header, UXDialogButtons.Ok);
        }

        protected virtual IRebootDialog CreateRebootDialog(string prompt, bool isShutdown, RebootSettings settings)
        {
            return new UXRebootDialog(prompt, isShutdown, settings);
        }

        protected virtual IToasterDialog CreateToasterDialog(ToasterMsgRequest request)
        {
            return new UXToasterDialog(request);
        }

        private void CancelReboot()
        {
            // Clears the field after closing so a second CancelReboot, or a later Dispose, does
            // not close the same dialog again.
            if (rebootDialog != null)
            {
                rebootDialog.CloseDialog();
                rebootDialog = null;
            }
        }

        /// <summary>
        /// Closes an already created Message Box UI
        /// </summary>
        private void CloseMessageBox()
        {
            if (messageBoxDialog != null)
            {
                messageBoxDialog.CloseDialog();
                messageBoxDialog = null;
            }
        }

        /// <summary>
        /// Displays the Lock  UI
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="param2"></param>
        private void DisplayLockDialog(object param1, object param2)
        {
            string msg = param1 as string ?? string.Empty;

            // A non-int or missing timeout becomes 0, which locks the workstation at once instead
            // of showing a countdown.
            int timeout = param2 as int? ?? 0;

            // did we get the mutex?
            using (Mutex mutex = new Mutex(false, LockRequiredMutexId, out var mutexCreated))
            {
                // Only the first caller in the session creates the named mutex; a second lock
                // request arriving while one is showing is silently dropped.
                if (mutexCreated)
                {
                    if (timeout != 0)
                    {
                        // create the lock screen dialog
                        lockScreenDialog = CreateLockScreenDialog(msg, timeout);
                        lockScreenDialog.ShowDialog();
                        // The field is set before ShowDialog blocks so that Dispose can reach the
                        // open dialog; it is cleared afterwards.
                        lockScreenDialog.Dispose();
                        lockScreenDialog = null;
                    }
                    else
                    {
                        Platform.Instance.SystemLock();
                    }
                }
            }
        }

        /// <summary>
        /// Displays the Message Box UI
        /// </summary>
        /// <param name="param1">message box title</param>
        /// <param name="param2">message box text</param>
        private void DisplayMessageBoxDialog(object param1, object param2)
        {
            // Param1 is the header and param2 the body; note they are passed to the factory in the
            // reverse order (prompt, header).
            string header = param1 as string ?? string.Empty;
            string prompt = param2 as string ?? string.Empty;

            // we need a msg header
            if (string.IsNullOrEmpty(header))
            {
                // A missing or empty header drops the request without logging.
                return;
            }

            // did we get the mutex
            using (Mutex mutex = new Mutex(false, MessageBoxMutexId, out var mutexCreated))
            {
                if (mutexCreated)
                {
                    // create the message box dialog
                    IMessageBoxDialog dialog = messageBoxDialog = CreateMessageBoxDialog(prompt, header, UXDialogButtons.Ok);
                    // ShowDialog blocks this request until the user closes the box or
                    // CloseMessageBox runs on another request and clears the field, so the local
                    // is what gets disposed.
                    dialog.ShowDialog();
                    dialog.Dispose();
                    messageBoxDialog = null;
                }
            }
        }

        /// <summary>
        /// Displays the Reboot/Shutdown UI
        /// </summary>
        /// <param name="param1">reboot settings</param>
        /// <param name="param2">user message</param>
        /// <param name="bShutdown">true if shutdown, othewise false for reboot</param>
        private void DisplayRebootDialog(object param1, object param2, bool bShutdown)
        {
            string prompt = param2 as string ?? string.Empty;

            // Param1 must be RebootSettings serialized as an XML string; any other type gives null
            // and the request is rejected.
            RebootSettings settings = param1 is string xml ? (RebootSettings)XmlHelper.DeserializeObject(typeof(RebootSettings), xml) : null;

            if (settings == null)
            {
                log.Error("param1 is not a valid RebootSettings object");
                return;
            }

            // did we get the mutex
            using (Mutex mutex = new Mutex(false, MutexHelper.RebootRequiredMutexId, out var mutexCreated))
            {
                if (mutexCreated)
                {
                    // Reboot and shutdown share the dialog; bShutdown picks the variant. CancelReboot
                    // may clear the field while it shows, so the local is what gets disposed.
                    IRebootDialog dialog = rebootDialog = CreateRebootDialog(prompt, bShutdown, settings);
                    dialog.ShowDialog();
                    dialog.Dispose();
                    rebootDialog = null;
                }
            }
        }

        /// <summary>
        /// Shows a toaster message to the user and returns the user response. It is a synch call. It will block the calling thread till the user interacts with the toaster message
        /// </summary>
        /// <param name="param1"></param>
        /// <returns></returns>
        private object DisplayToasterMsg(object param1)
        {
            object ret = null;
            ToasterMsgResponse response = new ToasterMsgResponse();
            // Param1 must be a ToasterMsgRequest serialized as an XML string; any other type is
            // logged and null is returned.
            var toasterMsgRequest = param1 is string xml ? (ToasterMsgRequest)XmlHelper.DeserializeObject(typeof(ToasterMsgRequest), xml) : null;
            if (toasterMsgRequest == null)
            {
                log.Error("param1 is not a valid ToasterMsgRequest object");
                return ret;
            }

            // Unlike the other dialogs, toasts take no mutex, so several may be shown at once.
            using (IToasterDialog dialog = CreateToasterDialog(toasterMsgRequest))
            {
                dialog.ShowDialog();
                response.Result = dialog.ToasterResult;
                // The request's Tag is echoed back so the caller can match the response to its
                // request.
                response.Tag = toasterMsgRequest.Tag;
                // The response goes back as an XML string, matching how the request arrived.
                ret = XmlHelper.SerializeObject(response);
            }

            return ret;
        }

        #endregion Privates
    }
}
