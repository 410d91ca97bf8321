/*
 * Holds one PST file's row state for the WPF views: file facts, detected encoding, status,
 * progress counts, output path and the list of repaired items. Settable properties raise
 * PropertyChanged through Set only when the value changes. Changes to Status or RepairedItems also
 * notify the display properties derived from them, so bound text and counters refresh. FormatBytes
 * turns a byte count into a short size label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using PstProcessor.Core.Models;

namespace OutlookPstRecoveryTool.Wpf.Models
{
    public class PstWorkItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Compares with object.Equals, so setting the same value raises nothing and returns false.
        /// The return value lets callers notify dependent properties only on a real change.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string prop = null)
        {
            if (object.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(prop);
            return true;
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        // File baseline info
        public string FileName { get; set; }
        /// <summary>
        /// SourcePath, the size fields and Encoding are plain auto-properties that raise no
        /// PropertyChanged, so later changes reach the UI only when something else makes bindings
        /// re-read them.
        /// </summary>
        public string SourcePath { get; set; }
        public long FileSizeInBytes { get; set; }
        public string FileSizeText { get; set; }

        // Encoding detection: Unicode (64-bit) or ANSI (32-bit)
        public PstEncodingType Encoding { get; set; } = PstEncodingType.Unicode;
        
        public string DisplayEncoding
        {
            get
            {
                // Any value other than Unicode is shown as ANSI.
                return Encoding == PstEncodingType.Unicode ? "Unicode (64-bit)" : "ANSI (32-bit)";
            }
        }

        // Encryption type
        private string _encryptionType = "Permute";
        public string EncryptionType
        {
            get => _encryptionType;
            set => Set(ref _encryptionType, value);
        }

        private bool _isCorrupted;
        public bool IsCorrupted
        {
            get => _isCorrupted;
            set => Set(ref _isCorrupted, value);
        }

        private PstWorkStatus _status;
        public PstWorkStatus Status
        {
            get => _status;
            set
            {
                // DisplayStatus and StatusToolTip derive from Status, so they are renotified only
                // when Set reports an actual change.
                if (Set(ref _status, value))
                {
                    OnPropertyChanged(nameof(DisplayStatus));
                    OnPropertyChanged(nameof(StatusToolTip));
                }
            }
        }

        public string DisplayStatus
        {
            get
            {
                // Queued and Corrupted get friendlier labels; every other status shows its enum
                // name, such as "Healthy".
                return Status switch
                {
                    PstWorkStatus.Queued => "Not Scanned",
                    PstWorkStatus.Corrupted => "Issues Found",
                    _ => Status.ToString()
                };
            }
        }

        public string StatusToolTip
        {
            get
            {
                return Status switch
                {
                    PstWorkStatus.Queued => "Not scanned. Next step: Hit Repair & Recover PST to recover this file, or Diagnose Health for a detailed integrity check.",
                    PstWorkStatus.Processing => "This PST file is currently being processed.",
                    PstWorkStatus.Healthy => "Health check passed. Hit Repair & Recover PST to export recovered content.",
                    PstWorkStatus.Repaired => "Repair completed. Open Repaired Items to inspect the recovered content.",
                    PstWorkStatus.Corrupted => "Integrity issues were found. Hit Repair & Recover PST to attempt deep recovery.",
                    PstWorkStatus.Failed => "Processing failed. Hover over Diagnostics / Details for the error information.",
                    _ => "PST processing status."
                };
            }
        }

        private string _details = "Queued for analysis";
        public string Details
        {
            get => _details;
            set => Set(ref _details, value);
        }

        // Recovery tracking
        private int _itemsProcessed;
        public int ItemsProcessed
        {
            get => _itemsProcessed;
            set => Set(ref _itemsProcessed, value);
        }

        private int _itemsSalvaged;
        public int ItemsSalvaged
        {
            get => _itemsSalvaged;
            set => Set(ref _itemsSalvaged, value);
        }

        private string _lastOutputPath;
        public string LastOutputPath
        {
            get => _lastOutputPath;
            set => Set(ref _lastOutputPath, value);
        }

        // Repaired Content breakdown lists
        private IList<PstItem> _repairedItems = new List<PstItem>();
        public IList<PstItem> RepairedItems
        {
            get { return _repairedItems; }
            // A null assignment is replaced by a fresh empty list, so the setter never leaves the
            // property null. Because that new list never equals the old one, Set reports a change
            // and the counters are renotified.
            set { if (Set(ref _repairedItems, value ?? new List<PstItem>())) { NotifyRepairedItemsChanged(); } }
        }

        /// <summary>
        /// Each count scans the whole list on every read.
        /// </summary>
        public int EmailsCount => RepairedItems?.Count(i => i.ItemType == PstItemType.Email) ?? 0;
        public int CalendarCount => RepairedItems?.Count(i => i.ItemType == PstItemType.Calendar) ?? 0;
        public int ContactsCount => RepairedItems?.Count(i => i.ItemType == PstItemType.Contact) ?? 0;
        public int TasksCount => RepairedItems?.Count(i => i.ItemType == PstItemType.Task) ?? 0;
        public int NotesCount => RepairedItems?.Count(i => i.ItemType == PstItemType.Note) ?? 0;
        public int JournalsCount => RepairedItems?.Count(i => i.ItemType == PstItemType.Journal) ?? 0;
        
        public int TotalRepairedCount => RepairedItems?.Count ?? 0;
        public bool HasRepairedItems => TotalRepairedCount > 0;

        /// <summary>
        /// Public so that code which adds to or removes from the existing list in place can refresh
        /// every bound count. Mutating the list raises nothing through this class on its own.
        /// </summary>
        public void NotifyRepairedItemsChanged()
        {
            OnPropertyChanged(nameof(RepairedItems));
            OnPropertyChanged(nameof(EmailsCount));
            OnPropertyChanged(nameof(CalendarCount));
            OnPropertyChanged(nameof(ContactsCount));
            OnPropertyChanged(nameof(TasksCount));
            OnPropertyChanged(nameof(NotesCount));
            OnPropertyChanged(nameof(JournalsCount));
            OnPropertyChanged(nameof(TotalRepairedCount));
            OnPropertyChanged(nameof(HasRepairedItems));
        }

        public static string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double dblBytes = bytes;
            int i = 0;
            // Divides by 1024 until the value is under 1024 or the unit reaches TB: 1536 gives 1.5
            // KB, 1073741824 gives 1 GB, and larger values stay in TB (for example 2048 TB).
            // Negative counts skip the loop and stay in B.
            while (dblBytes >= 1024 && i < suffix.Length - 1)
            {
                dblBytes /= 1024;
                i++;
            }
            // The 0.## format keeps at most two decimals and uses the current culture's separator,
            // since no provider is passed.
            return string.Format("{0:0.##} {1}", dblBytes, suffix[i]);
        }
    }
}
