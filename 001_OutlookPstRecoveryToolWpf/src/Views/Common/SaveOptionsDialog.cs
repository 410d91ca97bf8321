/*
 * Collects output options in a modal window: a merge-or-separate choice read from two radio
 * buttons and a destination folder that can be typed or picked with the Windows Forms folder
 * browser. Save closes with DialogResult true only when the trimmed folder text isn't blank, and
 * Cancel closes with false. Callers read the properties after the dialog returns.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using OutlookPstRecoveryTool.Wpf.Theming;

namespace OutlookPstRecoveryTool.Wpf.Views.Common
{
    public partial class SaveOptionsDialog : Window
    {
        // Properties exposed so backend can retrieve button selections easily
        public bool IsMergeSelected => RbMerge.IsChecked == true;
        public bool IsSeparateSelected => RbSeparate.IsChecked == true;
        /// <summary>
        /// Trimmed and null-safe, so whitespace-only input reads as empty, which Save rejects.
        /// </summary>
        public string SelectedOutputDirectory => TxtOutputDir.Text?.Trim() ?? string.Empty;

        public SaveOptionsDialog(string initialOutputDir)
        {
            InitializeComponent();
            TxtOutputDir.Text = initialOutputDir ?? string.Empty;

            ThemeManager.FollowTheme(this);
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // Opens at the current text if it names an existing directory, else at the user's
            // Documents folder; the dialog is disposed when the method ends.
            using var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select Destination Folder for Repaired PST Files",
                SelectedPath = !string.IsNullOrWhiteSpace(TxtOutputDir.Text) &&
                               Directory.Exists(TxtOutputDir.Text)
                                ? TxtOutputDir.Text
                                : Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };

            // Cancelling the browser leaves the typed path unchanged.
            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                TxtOutputDir.Text = dialog.SelectedPath;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A blank folder shows a warning owned by this dialog and keeps it open.
            if (string.IsNullOrWhiteSpace(SelectedOutputDirectory))
            {
                ModernMessageBox.Show(this, "Please select an output directory before proceeding.", "Directory Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
