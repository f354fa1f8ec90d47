using System;

namespace JalnoNor.Sdk
{
    /// <summary>
    /// Small host UI helpers. Blocking dialogs stay on the host UI thread.
    /// </summary>
    public interface IUiService
    {
        void SetStatus(string text);

        /// <summary>Busy text replaces the status line until Ui.SetStatus is called again.</summary>
        void SetBusy(string text);

        /// <summary>OkCancel confirm. Returns true only when the user presses the OK button.</summary>
        bool Confirm(string title, string body, string okLabel);

        void Notice(string title, string body);

        /// <summary>null if cancelled. Example: "Images|*.png;*.jpg;*.jpeg|All files|*.*"</summary>
        string PickFileToOpen(string title, string extensions);

        /// <summary>null if cancelled.</summary>
        string PickFileToSave(string title, string defaultName, string extension);

        /// <summary>null if cancelled.</summary>
        string PickFolder(string title);

        /// <summary>Queue an action that runs on the host main thread.</summary>
        void RunOnMainThread(Action action);
    }
}
