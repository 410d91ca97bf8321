/*
 * Holds the inputs and outputs of a PST conversion run: ConversionOptions choose what is skipped,
 * deduplicated, reported and written, ConversionProgress carries status while files are worked
 * through, and ConversionResult collects per-file counters, errors and the recovered items.
 */
using System;
using System.Collections.Generic;

namespace PstProcessor.Core.Models
{
    public class ConversionOptions
    {
        public string OutputDirectory { get; set; }
        public bool PreserveFolderStructure { get; set; }
        public bool SkipCorruptedItems { get; set; }
        public bool DeepCarvingEnabled { get; set; }
        public bool RemoveDuplicates { get; set; }
        public bool CreateForensicReport { get; set; }
        /// <summary>When false the items are only held in memory on the result.</summary>
        public bool AutoSaveToDisk { get; set; }
    }

    public class ConversionProgress
    {
        public string CurrentFile { get; set; }
        public int FilesCompleted { get; set; }
        public int FilesTotal { get; set; }
        public int ItemsCompletedInCurrentFile { get; set; }
        public string StatusMessage { get; set; }
        public string ForensicEventLog { get; set; }
    }

    /// <summary>
    /// Counters are per source file. In the sample run, 8 items processed give 7 succeeded and 1
    /// skipped as a duplicate, and the per-type counts 2+1+1+1+1+1 add up to those 7.
    /// </summary>
    public class ConversionResult
    {
        public string SourcePstPath { get; set; }
        public int ItemsProcessed { get; set; }
        public int ItemsSucceeded { get; set; }
        public int ItemsFailed { get; set; }
        public int ItemsOrphanRecovered { get; set; }
        public int ItemsSkippedDuplicates { get; set; }
        public int ItemsSkippedCorrupted { get; set; }
        public int EmailsRecovered { get; set; }
        public int CalendarItemsRecovered { get; set; }
        public int ContactsRecovered { get; set; }
        public int TasksRecovered { get; set; }
        public int JournalsRecovered { get; set; }
        public int NotesRecovered { get; set; }
        public TimeSpan Duration { get; set; }
        public List<string> ErrorMessages { get; } = new List<string>();
        /// <summary>
        /// Filled in memory even when nothing is saved, so the items can be written later by a
        /// separate save call.
        /// </summary>
        public List<PstItem> RecoveredItems { get; } = new List<PstItem>();

        /// <summary>True when no error message was recorded for the file.</summary>
        public bool Success => ErrorMessages.Count == 0;
    }
}
