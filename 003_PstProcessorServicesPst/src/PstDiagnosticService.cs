/*
 * Inspects a PST file in stages and fills a PstDiagnosticReport, returning early when the file is
 * missing, shorter than one page, or fails encoding detection. After that it reads the header for
 * version, CRC, sentinel and encryption details. It then loads the node and block trees and walks
 * every node to count folders, parented and orphaned messages, and messages by item kind taken
 * from their message class. Any exception in this deep stage becomes an issue entry, so file
 * damage yields a report instead of a thrown exception.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;
using PstProcessor.Services.Pst.Ndb;
using PstProcessor.Services.Pst.Ltp;

namespace PstProcessor.Services.Pst
{
    /// <summary>
    /// Deep structural diagnostic service for PST files.
    /// Inspects database headers, CRC integrity, encryption flags, B-tree coverage, and orphaned messages.
    /// </summary>
    public class PstDiagnosticService : IPstDiagnosticService
    {
        private readonly PstHeaderDetector _detector;

        public PstDiagnosticService(PstHeaderDetector detector)
        {
            _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        }

        public Task<PstDiagnosticReport> AnalyzeFileAsync(string filePath, CancellationToken ct = default)
        {
            // The whole analysis runs on the thread pool; ct goes only to Task.Run, so it can stop
            // the work from starting but is not checked once inspection is underway.
            return Task.Run(() =>
            {
                var report = new PstDiagnosticReport { FilePath = filePath };

                if (!File.Exists(filePath))
                {
                    report.HasIntegrityIssues = true;
                    report.IssuesFound.Add("File does not exist on disk.");
                    report.CanSalvageOrRecover = false;
                    return report;
                }

                var fileInfo = new FileInfo(filePath);
                report.FileSizeBytes = fileInfo.Length;

                // Example: a 300-byte file stops here with CanSalvageOrRecover false, while a file
                // of exactly 512 bytes goes on to encoding detection.
                if (report.FileSizeBytes < 512L)
                {
                    report.HasIntegrityIssues = true;
                    report.IssuesFound.Add("File is truncated (less than one 512-byte page).");
                    report.CanSalvageOrRecover = false;
                    return report;
                }

                PstEncodingType encoding;
                try
                {
                    // Any exception from detection is taken as a bad signature; the encoding found
                    // here is reused for the header read and the database load below.
                    encoding = _detector.DetectEncoding(filePath);
                    report.Encoding = encoding;
                    report.IsHeaderSignatureValid = true;
                }
                catch (Exception ex)
                {
                    report.HasIntegrityIssues = true;
                    report.IssuesFound.Add($"Header signature check failed: {ex.Message}");
                    report.IsHeaderSignatureValid = false;
                    report.CanSalvageOrRecover = false;
                    return report;
                }

                try
                {
                    // FileShare.ReadWrite lets the file open while another process holds it for
                    // writing, and the using declaration keeps the stream open until the end of
                    // this try block, across every read below.
                    using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    
                    // Deep header read
                    var header = PstFileHeader.Read(stream, encoding);
                    report.Version = header.Version;
                    report.StoredHeaderCrc = header.StoredCrcPartial;
                    report.CalculatedHeaderCrc = header.CalculatedCrcPartial;
                    report.IsHeaderCrcValid = header.IsCrcValid;
                    // An ANSI header may read through its root-offset fallback with a bad sentinel,
                    // so the header's own comparison is taken.
                    report.IsSentinelValid = header.IsSentinelValid;
                    
                    // Values outside 0 to 2 are shown as two-digit hex; for example 16 becomes
                    // "Unknown (0x10)".
                    report.EncryptionMethod = header.CryptMethod switch
                    {
                        0 => "None (Plaintext)",
                        1 => "Compressible (Permutation Cipher)",
                        2 => "High Encryption (Cyclic XOR)",
                        _ => $"Unknown (0x{header.CryptMethod:X2})"
                    };

                    // A CRC mismatch adds issue and recommendation text only; HasIntegrityIssues
                    // is left as it was and the database load still proceeds.
                    if (!header.IsCrcValid)
                    {
                        report.IssuesFound.Add($"Header partial CRC mismatch (Stored: 0x{header.StoredCrcPartial:X8}, Computed: 0x{header.CalculatedCrcPartial:X8}). Header may be damaged.");
                        report.RepairRecommendations.Add("Header CRC auto-correction will be applied during recovery.");
                    }

                    // NBT & BBT Load and Deep Analysis
                    var db = new NodeDatabase(stream);
                    // If loading throws, the outer catch records it and none of the counts below
                    // are assigned, though the header fields already set stay in the report.
                    db.Load(encoding);
                    
                    report.TotalNodesInNbt = db.AllNodes.Count;
                    report.TotalBlocksInBbt = db.AllBlocks.Count;

                    int foldersCount = 0;
                    int messagesCount = 0;
                    int orphansCount = 0;
                    int healthyEmails = 0;
                    int healthyCalendar = 0;
                    int healthyContacts = 0;
                    int healthyTasks = 0;
                    int healthyJournals = 0;
                    int healthyNotes = 0;

                    foreach (var node in db.AllNodes)
                    {
                        // The node type is the low five bits of the node id; for example 0x200024
                        // & 0x1F gives 0x04, which is then compared against the folder and message
                        // constants. Nodes of any other type count only toward TotalNodesInNbt.
                        uint nidType = node.Nid & 0x1Fu;

                        if (nidType == PstConstants.NidTypeNormalFolder)
                            foldersCount++;
                        else if (nidType == PstConstants.NidTypeNormalMessage)
                        {
                            // A message is orphaned when its parent id is zero or names no node in
                            // the loaded tree.
                            bool hasParent = node.NidParent != 0 && db.TryGetNode(node.NidParent, out _);
                            if (!hasParent)
                                orphansCount++;
                            else
                                messagesCount++;

                            // Classification runs for orphaned and parented messages alike, so the
                            // six kind counters sum to messagesCount plus orphansCount. Any
                            // failure here is swallowed and the message is counted as an email, so
                            // one unreadable message cannot end the walk.
                            try
                            {
                                if (node.BidData != 0)
                                {
                                    byte[] data = db.ReadBlockBytes(node.BidData);
                                    if (data != null && data.Length > 0)
                                    {
                                        var heap = new HeapOnNode(data);
                                        var pc = new PropertyContext(heap);
                                        string? cls = pc.GetString(PropertyTags.PidTagMessageClass);
                                        if (!string.IsNullOrEmpty(cls))
                                        {
                                            // Tests run in order and ignore case, and the first
                                            // match wins: "IPM.Schedule.Meeting.Request" lands in
                                            // calendar through the substring test, "IPM.DistList"
                                            // in contacts, and an unmatched class such as
                                            // "IPM.Note" falls through to emails.
                                            if (cls.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase) ||
                                                cls.IndexOf("Schedule.Meeting", StringComparison.OrdinalIgnoreCase) >= 0)
                                                healthyCalendar++;
                                            else if (cls.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase) ||
                                                     cls.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase))
                                                healthyContacts++;
                                            else if (cls.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase))
                                                healthyTasks++;
                                            else if (cls.StartsWith("IPM.Activity", StringComparison.OrdinalIgnoreCase))
                                                healthyJournals++;
                                            else if (cls.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase))
                                                healthyNotes++;
                                            else
                                                healthyEmails++;
                                        }
                                        else
                                        {
                                            // An empty or missing message class, an empty data
                                            // block, or a zero data block id all count the message
                                            // as an email.
                                            healthyEmails++;
                                        }
                                    }
                                    else
                                    {
                                        healthyEmails++;
                                    }
                                }
                                else
                                {
                                    healthyEmails++;
                                }
                            }
                            catch
                            {
                                healthyEmails++;
                            }
                        }
                    }

                    report.HealthyFoldersCount = foldersCount;
                    report.HealthyMessagesCount = messagesCount;
                    report.OrphanedMessagesCount = orphansCount;
                    report.HealthyEmailsCount = healthyEmails;
                    report.HealthyCalendarCount = healthyCalendar;
                    report.HealthyContactsCount = healthyContacts;
                    report.HealthyTasksCount = healthyTasks;
                    report.HealthyJournalsCount = healthyJournals;
                    report.HealthyNotesCount = healthyNotes;

                    // The breakdown recommendation is added only when at least one non-email kind
                    // was found, so a file holding only mail gets none.
                    if (healthyCalendar > 0 || healthyContacts > 0 || healthyTasks > 0 || healthyJournals > 0 || healthyNotes > 0)
                    {
                        report.RepairRecommendations.Add($"Item breakdown detected: {healthyEmails} emails, {healthyCalendar} calendar, {healthyContacts} contacts, {healthyTasks} tasks, {healthyJournals} journals, {healthyNotes} notes. Specialized recovery formats (iCalendar, vCard, VTODO) active.");
                    }

                    if (orphansCount > 0)
                    {
                        report.HasIntegrityIssues = true;
                        report.IssuesFound.Add($"Found {orphansCount} orphaned messages whose parent folders are corrupted or missing.");
                        report.RepairRecommendations.Add("Orphan Node Recovery is active: these items will be salvaged to '[Recovered Orphaned Items]'.");
                    }

                    // Salvage is judged possible when at least one message exists, with or without
                    // a parent; a file holding only folders reports false.
                    report.CanSalvageOrRecover = (messagesCount + orphansCount) > 0;
                }
                catch (Exception ex)
                {
                    // CanSalvageOrRecover is not set on this path, so it keeps the value the
                    // report had when constructed, and every field filled before the failure is
                    // kept.
                    report.HasIntegrityIssues = true;
                    report.IssuesFound.Add($"Deep database inspection encountered errors: {ex.Message}");
                    report.RepairRecommendations.Add("Database salvage mode recommended to bypass damaged structures.");
                }

                return report;
            }, ct);
        }
    }
}
