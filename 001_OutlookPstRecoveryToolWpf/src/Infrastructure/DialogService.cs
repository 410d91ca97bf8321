/*
 * Implements IDialogService with WPF and Windows Forms dialogs. Messages and confirmations go
 * through ModernMessageBox, file choices through the Win32 open and save dialogs, and folders
 * through the Forms folder browser. When no icon is given, one is chosen from keywords in the
 * title. Cancelled choices return an empty array or null rather than throwing.
 */
using System;
using System.Windows;
using PstProcessor.Core.Interfaces;
using OutlookPstRecoveryTool.Wpf.Views.Common;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using System.Threading.Tasks;

namespace OutlookPstRecoveryTool.Wpf.Infrastructure
{
    public class DialogService : IDialogService
    {
        public void ShowMessageBox(string message, string title = "Information")
        {
            var image = InferIconFromTitle(title);
            ModernMessageBox.Show(message, title, MessageBoxButton.OK, image);
        }

        public void ShowMessageBox(string message, string title, MessageBoxImage image)
        {
            ModernMessageBox.Show(message, title, MessageBoxButton.OK, image);
        }

        /// <summary>
        /// Takes the title before the message, the reverse order of ShowMessageBox. The returned
        /// task is already completed when the method returns.
        /// </summary>
        public Task ShowMessageAsync(string title, string message)
        {
            var image = InferIconFromTitle(title);
            ModernMessageBox.Show(message, title, MessageBoxButton.OK, image);
            return Task.CompletedTask;
        }

        public Task<bool> ShowConfirmAsync(string title, string message)
        {
            // Only an explicit Yes yields true; No, or closing the box any other way, gives false.
            var res = ModernMessageBox.ShowConfirmation(null, message, title, "Yes", "No", MessageBoxImage.Question);
            return Task.FromResult(res == MessageBoxResult.Yes);
        }

        public string[] ShowOpenFileDialog(string filter, bool multiSelect)
        {
            var openFileDlg = new OpenFileDialog
            {
                Filter = filter,
                Multiselect = multiSelect
            };

            bool? result = openFileDlg.ShowDialog();
            // ShowDialog gives null or false on cancel. An empty array, not null, is returned so
            // callers can iterate without a check.
            if (result != true)
                return new string[0];

            return openFileDlg.FileNames;
        }

        public string ShowFolderBrowserDialog(string description = null, string initialDirectory = null)
        {
            var folderDialog = new WinForms.FolderBrowserDialog();
            if (!string.IsNullOrEmpty(description))
            {
                folderDialog.Description = description;
            }
            // A missing or nonexistent folder leaves the dialog at its default start location.
            if (!string.IsNullOrWhiteSpace(initialDirectory) && System.IO.Directory.Exists(initialDirectory))
            {
                folderDialog.SelectedPath = initialDirectory;
            }

            WinForms.DialogResult result = folderDialog.ShowDialog();
            if (result != WinForms.DialogResult.OK)
                return null;

            return folderDialog.SelectedPath;
        }

        public string ShowSaveFolderDialog()
        {
            // Shows the folder browser with no description or start folder, and returns null on
            // cancel.
            return ShowFolderBrowserDialog(null, null);
        }

        public string ShowSaveFileDialog(string filter, string defaultFileName = null)
        {
            var saveFileDlg = new SaveFileDialog
            {
                Filter = filter,
                FileName = defaultFileName
            };

            bool? result = saveFileDlg.ShowDialog();
            // Cancel yields null; defaultFileName only pre-fills the name box.
            if (result != true)
                return null;

            return saveFileDlg.FileName;
        }

        private static MessageBoxImage InferIconFromTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
                return MessageBoxImage.Asterisk;

            // Error words are checked before warning words, so "Failed: warning" gets Hand and
            // "Input required" gets Exclamation. A blank title or a title with no match gives
            // Asterisk.
            if (title.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 || title.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 || title.IndexOf("cannot", StringComparison.OrdinalIgnoreCase) >= 0)
                return MessageBoxImage.Hand;
            if (title.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0 || title.IndexOf("required", StringComparison.OrdinalIgnoreCase) >= 0 || title.IndexOf("alert", StringComparison.OrdinalIgnoreCase) >= 0)
                return MessageBoxImage.Exclamation;

            return MessageBoxImage.Asterisk;
        }
    }
}
