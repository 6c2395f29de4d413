using System;
using System.Windows.Forms;

namespace Torritix.Client.Framework.UXLib.Dialogs
{
    public enum UXDialogButtons
    {
        Ok
    }

    public enum ToasterResult
    {
        None,
        Accepted,
        Dismissed
    }

    public interface IMessageBoxDialog : IDisposable
    {
        DialogResult ShowDialog();

        /// <summary>Closes the dialog from another thread.</summary>
        void CloseDialog();
    }

    public interface IRebootDialog : IDisposable
    {
        DialogResult ShowDialog();

        /// <summary>Closes the dialog from another thread.</summary>
        void CloseDialog();
    }

    public interface ILockScreenDialog : IDisposable
    {
        DialogResult ShowDialog();
    }

    public interface IToasterDialog : IDisposable
    {
        ToasterResult ToasterResult { get; }

        DialogResult ShowDialog();
    }
}
