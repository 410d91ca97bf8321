namespace PstProcessor.Core.Interfaces
{
    /// <summary>The dialogs the view model opens; each call blocks until the user closes it.</summary>
    public interface IDialogService
    {
        void ShowMessageBox(string message, string title = "Information");

        /// <summary>Returns the chosen paths, or an empty array when cancelled.</summary>
        string[] ShowOpenFileDialog(string filter, bool multiselect);

        /// <summary>Returns the chosen folder, or null when cancelled.</summary>
        string ShowFolderBrowserDialog(string description = null, string initialDirectory = null);

        /// <summary>Returns the chosen file path, or null when cancelled.</summary>
        string ShowSaveFileDialog(string filter, string defaultFileName = null);
    }
}
