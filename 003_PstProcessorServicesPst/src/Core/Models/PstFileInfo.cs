/*
 * Describes PST files at three stages: PstFileInfo for each file found, PstScanProgress while
 * searching, and PstDiagnosticReport for the outcome of analyzing one file's header, encryption,
 * trees and message counts.
 */
using System;
using System.Collections.Generic;

namespace PstProcessor.Core.Models
{
    public class PstFileInfo
    {
        public string FullPath { get; set; }
        public string FileName { get; set; }
        public long SizeInBytes { get; set; }
        public DateTime LastModifiedUtc { get; set; }
        /// <summary>"Manual", "Folder" or "Drive:&lt;root&gt;", after the way the file was found.</summary>
        public string DiscoverySource { get; set; }
        public PstEncodingType Encoding { get; set; }
        /// <summary>
        /// A located file that fails the header check is still listed with this set, rather than
        /// dropped.
        /// </summary>
        public bool IsCorruptedOrInaccessible { get; set; }
    }

    public class PstScanProgress
    {
        public string CurrentPath { get; set; }
        public int FilesFound { get; set; }
        public int DrivesCompleted { get; set; }
        public int TotalDrives { get; set; }
    }

    public class PstDiagnosticReport
    {
        public string FilePath { get; set; }
        public long FileSizeBytes { get; set; }
        public PstEncodingType Encoding { get; set; }
        public ushort Version { get; set; }
        public bool IsHeaderSignatureValid { get; set; }
        public bool IsHeaderCrcValid { get; set; }
        public uint StoredHeaderCrc { get; set; }
        public uint CalculatedHeaderCrc { get; set; }
        public bool IsSentinelValid { get; set; }
        public string EncryptionMethod { get; set; }
        public int TotalNodesInNbt { get; set; }
        public int TotalBlocksInBbt { get; set; }
        public int CorruptedBlocksCount { get; set; }
        public int HealthyFoldersCount { get; set; }
        public int HealthyMessagesCount { get; set; }
        public int OrphanedMessagesCount { get; set; }
        public int HealthyEmailsCount { get; set; }
        public int HealthyCalendarCount { get; set; }
        public int HealthyContactsCount { get; set; }
        public int HealthyTasksCount { get; set; }
        public int HealthyJournalsCount { get; set; }
        public int HealthyNotesCount { get; set; }
        /// <summary>
        /// Not every entry in IssuesFound sets this: a header CRC mismatch alone is listed as an
        /// issue while this stays false, whereas orphaned messages set it.
        /// </summary>
        public bool HasIntegrityIssues { get; set; }
        /// <summary>
        /// False when the file is missing, truncated or lacks the header signature; orphans or a
        /// bad header CRC still leave it true.
        /// </summary>
        public bool CanSalvageOrRecover { get; set; }
        public List<string> IssuesFound { get; } = new List<string>();
        public List<string> RepairRecommendations { get; } = new List<string>();
    }
}
