/*
 * Provides bindable rows for two lists: folder entries that show a name, or an "All Folders"
 * label, with an item count, and attachment entries that wrap a core attachment, start selected
 * and hand themselves to a caller-supplied save action when their command runs.
 */
using System.Windows.Input;
using OutlookPstRecoveryTool.Wpf.Infrastructure;

namespace OutlookPstRecoveryTool.Wpf.ViewModels
{
    public class FolderNodeViewModel : ViewModelBase
    {
        private bool _isSelected;

        public string Name { get; set; }
        public string FolderPath { get; set; }
        public int ItemCount { get; set; }

        public bool IsAllFolders { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        /// <summary>
        /// Example: Name "Inbox" and ItemCount 12 give "Inbox (12)"; with IsAllFolders set the name
        /// is ignored and the text is "All Folders (12)".
        /// </summary>
        public string DisplayText => IsAllFolders
            ? $"All Folders ({ItemCount})"
            : $"{Name} ({ItemCount})";
    }

    public class AttachmentItemViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts true, so every attachment row begins selected until the user clears it.
        /// </summary>
        private bool _isSelected = true;

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public PstProcessor.Core.Models.PstAttachment RawAttachment { get; }
        public string FileName { get; }
        public long SizeInBytes { get; }
        public string FormattedSize { get; }
        public ICommand SaveCommand { get; }

        public AttachmentItemViewModel(PstProcessor.Core.Models.PstAttachment att, System.Action<AttachmentItemViewModel> onSave)
        {
            RawAttachment = att ?? throw new System.ArgumentNullException(nameof(att));
            FileName = !string.IsNullOrWhiteSpace(att.FileName) ? att.FileName : "Attachment.dat";
            SizeInBytes = att.SizeInBytes;
            FormattedSize = FormatBytes(att.SizeInBytes);

            // The command passes this row to onSave; a null onSave makes the command do nothing.
            SaveCommand = new RelayCommand(() => onSave?.Invoke(this));
        }

        private static string FormatBytes(long bytes)
        {
            // Guards the logarithm below, which cannot take zero or negative sizes.
            if (bytes <= 0) return "0 B";
            string[] suffix = { "B", "KB", "MB", "GB" };
            // Picks the unit from the base-1024 logarithm: 1536 bytes gives log ≈ 1.06, so i = 1
            // and the text is "1.5 KB".
            int i = (int)System.Math.Floor(System.Math.Log(bytes, 1024));
            // Clamps to GB, so 2 TiB gives i = 4, clamped to 3, and reads "2048.0 GB".
            i = System.Math.Min(i, suffix.Length - 1);
            return (bytes / System.Math.Pow(1024, i)).ToString("F1") + " " + suffix[i];
        }
    }
}
