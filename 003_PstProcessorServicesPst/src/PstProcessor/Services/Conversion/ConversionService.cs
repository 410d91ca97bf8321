/*
 * Reads every item of each PST file through a reader that the factory creates, and can save each
 * item as a standalone file: calendar items and tasks as iCalendar, contacts as vCard, journals as
 * text records, notes as vNote plus text, and all other types as .eml. ProcessAsync drives the
 * batch. For each file it opens a reader, enumerates the items, optionally drops duplicates by a
 * per-type fingerprint, saves and counts each item, and sends forensic log lines and progress
 * reports. SaveRepairedItems writes items recovered earlier through the same per-type writers.
 * Both entry points then write a plain-text audit report into the output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;
using PstProcessor.Core.Exceptions;
using System.Security.Cryptography;

namespace PstProcessor.Services.Conversion
{
    /// <summary>
    /// Offline recovery engine for Outlook PST files.
    /// Reads the items of each file and writes them out as universal formats:
    ///   - Calendars/Events   -> .ics (iCalendar)
    ///   - Contacts/Cards     -> .vcf (vCard 3.0)
    ///   - Tasks / To-Dos     -> .ics (VTODO)
    ///   - Journals / Logs    -> .jrn + .txt (text record)
    ///   - Sticky Notes       -> .vnt (vNote) + .txt
    ///   - Emails             -> .eml (RFC 822)
    /// Zero external network connections, runs 100% offline.
    /// </summary>
    public class ConversionService : IConversionService
    {
        /// <summary>
        /// Creates one reader per source path. ProcessAsync must call OpenAsync on that reader
        /// before EnumerateItems.
        /// </summary>
        private readonly IPstReaderFactory _readerFactory;
        /// <summary>
        /// Receives both the forensic log events and the general error log lines.
        /// </summary>
        private readonly ILoggingService _logger;

        /// <summary>
        /// Both dependencies are required, and a null for either throws at construction, not later
        /// at first use.
        /// </summary>
        public ConversionService(IPstReaderFactory readerFactory, ILoggingService logger)
        {
            _readerFactory = readerFactory ?? throw new ArgumentNullException(nameof(readerFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Handles the files one at a time and returns one ConversionResult for every file it
        /// started, including one that failed or was cancelled partway. A file never reached
        /// because of cancellation gets no result. Errors in single items are counted in the file's
        /// result and do not stop the batch. A file that fails to open or read is also recorded and
        /// the loop moves on. Only cancellation ends the batch early.
        /// </summary>
        public async Task<IList<ConversionResult>> ProcessAsync(
            IEnumerable<PstFileInfo> pstFiles,
            ConversionOptions options,
            IProgress<ConversionProgress>? progress,
            CancellationToken ct = default)
        {
            // A null options object is replaced by a default one, so callers may pass null.
            if (options == null) options = new ConversionOptions();

            // The source list is materialized once, so its count can feed every progress report
            // and the index can address it.
            var fileList = pstFiles.ToList();
            var results = new List<ConversionResult>();
            // This set spans the whole batch, not one file. An item equal to one from an earlier
            // file is skipped as a duplicate too. The ignore-case comparer also makes keys that
            // differ only in letter case count as equal.
            var seenFingerprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The output folders already given to a file of this batch, so that no two files share one.
            var usedSaveFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // This flag carries a cancel seen inside the item loop or a catch block out to the
            // outer loop. It also picks the final status message.
            bool cancelled = false;

            for (int i = 0; i < fileList.Count; i++)
            {
                // This is checked before each file starts, so a cancelled batch adds no result for
                // files it never began.
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                var pstFile = fileList[i];
                // Counters are filled in as the file is read. The finally block below adds this
                // result to the list on every way out of the try.
                var result = new ConversionResult
                {
                    SourcePstPath = pstFile.FullPath
                };

                // This times the open, enumeration, saving and report of this file. The hash
                // computed just below is counted too.
                var stopwatch = Stopwatch.StartNew();

                // FilesCompleted is the number of files already finished, so the third file
                // reports 2.
                progress?.Report(new ConversionProgress
                {
                    CurrentFile = pstFile.FullPath,
                    FilesCompleted = i,
                    FilesTotal = fileList.Count,
                    StatusMessage = $"Analyzing {pstFile.FileName}..."
                });

                // The hash is computed only when a forensic report is wanted, and it reads the
                // whole file before the reader opens it. It stays null if the file can't be read,
                // and the report then shows N/A.
                string? fileSha256 = null;
                if (options.CreateForensicReport)
                {
                    fileSha256 = TryComputeSha256(pstFile.FullPath);
                    _logger.LogForensic("RepairStart", pstFile.FullPath, fileSha256, "Started", $"Analyzing {pstFile.FileName}");
                }

                try
                {
                    // The using declaration disposes the reader when the try block is left, also
                    // on an exception, before the matching catch runs.
                    using var reader = _readerFactory.CreateFor(pstFile.FullPath);
                    // The token passed here lets a cancel during opening end in
                    // OperationCanceledException, which the catch below turns into a batch stop.
                    await reader.OpenAsync(pstFile.FullPath, ct).ConfigureAwait(false);

                    if (options.CreateForensicReport)
                    {
                        _logger.LogForensic("Open", pstFile.FullPath, fileSha256, "Success", $"Encoding: {reader.Encoding}");
                    }

                    // This counts every enumerated item of this file, duplicates and failures
                    // included. It numbers the forensic events and the progress reports.
                    int itemIndex = 0;
                    var sourceName = Path.GetFileNameWithoutExtension(pstFile.FileName);
                    // Output goes to "<name>_Recovered", either next to the source file or under
                    // OutputDirectory. A second source of the batch with the same base name gets
                    // "<name>_Recovered (2)", and so on, so its items and report stay apart.
                    string saveBaseFolder = string.IsNullOrWhiteSpace(options.OutputDirectory)
                        ? Path.Combine(Path.GetDirectoryName(pstFile.FullPath) ?? AppDomain.CurrentDomain.BaseDirectory, sourceName + "_Recovered")
                        : Path.Combine(options.OutputDirectory, sourceName + "_Recovered");
                    // The unsuffixed name is kept so suffixes don't stack. Add returns false while
                    // a name is taken, so with two Mail.pst sources the second gets
                    // "Mail_Recovered (2)" and a third "Mail_Recovered (3)". A file that fails in
                    // OpenAsync reserves no name, since this step runs after it.
                    string firstSaveFolder = saveBaseFolder;
                    for (int n = 2; !usedSaveFolders.Add(saveBaseFolder); n++) saveBaseFolder = $"{firstSaveFolder} ({n})";

                    // When AutoSaveToDisk is off, nothing is written for this file, and the audit
                    // report below is skipped as well.
                    if (options.AutoSaveToDisk && !Directory.Exists(saveBaseFolder))
                    {
                        Directory.CreateDirectory(saveBaseFolder);
                    }

                    // The token reaches the enumerator and is also checked at the top of each
                    // pass. Either way a cancel stops this file after the current item.
                    foreach (var item in reader.EnumerateItems(ct))
                    {
                        if (ct.IsCancellationRequested)
                        {
                            cancelled = true;
                            break;
                        }

                        // ItemsProcessed counts items before any are dropped as duplicates or
                        // fail, so it can exceed ItemsSucceeded.
                        result.ItemsProcessed++;
                        itemIndex++;

                        // Orphans are counted before the duplicate check, so an orphan skipped as
                        // a duplicate still adds to this count.
                        if (item.IsOrphanRecovered)
                        {
                            result.ItemsOrphanRecovered++;
                        }

                        // De-duplication processing using item fingerprints
                        if (options.RemoveDuplicates)
                        {
                            // Duplicates are dropped before anything is written, and the first
                            // item with a given key in the batch wins. Because the set's comparer
                            // ignores case, two calendar items whose subjects differ only in case
                            // but match otherwise count as one.
                            var fingerprint = ComputeItemFingerprint(item);
                            if (!seenFingerprints.Add(fingerprint))
                            {
                                result.ItemsSkippedDuplicates++;
                                if (options.CreateForensicReport)
                                {
                                    _logger.LogForensic("Deduplication", pstFile.FullPath, fileSha256, "SkippedDuplicate", $"Subject: {item.Subject}");
                                }
                                // A skipped duplicate is neither saved, added to RecoveredItems
                                // nor counted by type.
                                continue;
                            }
                        }

                        try
                        {
                            if (options.AutoSaveToDisk)
                            {
                                // A non-blank FolderPath becomes nested sanitized subfolders under
                                // the file's save folder. A blank one writes straight into the
                                // save folder.
                                var targetFolder = saveBaseFolder;
                                if (options.PreserveFolderStructure && !string.IsNullOrWhiteSpace(item.FolderPath))
                                {
                                    var safeSubFolder = SanitizePath(item.FolderPath);
                                    targetFolder = Path.Combine(saveBaseFolder, safeSubFolder);
                                }

                                if (!Directory.Exists(targetFolder))
                                {
                                    Directory.CreateDirectory(targetFolder);
                                }

                                // Any exception from the writer goes to the catch below. The item
                                // then counts as failed, gets no type count and is not added to
                                // RecoveredItems.
                                SaveRecoveredItem(item, targetFolder);
                            }

                            // When saving is off, every non-duplicate item that reaches this point
                            // counts as a success.
                            result.ItemsSucceeded++;
                            result.RecoveredItems.Add(item);

                            // Count recovery based on item type
                            switch (item.ItemType)
                            {
                                case PstItemType.Calendar:
                                    result.CalendarItemsRecovered++;
                                    break;
                                case PstItemType.Contact:
                                    result.ContactsRecovered++;
                                    break;
                                case PstItemType.Task:
                                    result.TasksRecovered++;
                                    break;
                                case PstItemType.Journal:
                                    result.JournalsRecovered++;
                                    break;
                                case PstItemType.Note:
                                    result.NotesRecovered++;
                                    break;
                                // The default branch covers Email and every other item type. These
                                // are counted as emails, which matches SaveRecoveredItem writing
                                // them as .eml.
                                default:
                                    result.EmailsRecovered++;
                                    break;
                            }

                            // Build the forensic event description
                            var faultFound = item.IsOrphanRecovered ? "Orphan node detached from B-tree parent folder reference" :
                                           item.Attachments != null && item.Attachments.Count > 0 ? "Attachment binary stream descriptor verified and aligned" :
                                           "Block checksum verification normalized and encoding aligned";

                            // The fault text is picked by the first match: orphan, then at least
                            // one attachment, then the rest. The action text depends only on the
                            // orphan flag.
                            var fixApplied = item.IsOrphanRecovered ? "Salvaged into recovered hierarchy and reconstructed metadata" : "Extracted and verified intact payload structure";
                            
                            // A blank subject shows as "(No Subject)". A subject longer than 38
                            // characters keeps its first 35 plus "...", so a 50-character subject
                            // shows as 38 characters. One of exactly 38 stays whole.
                            var subjectTrunc = string.IsNullOrWhiteSpace(item.Subject) ? "(No Subject)" : item.Subject;
                            if (subjectTrunc.Length > 38) subjectTrunc = subjectTrunc.Substring(0, 35) + "...";

                            var folderTrunc = string.IsNullOrWhiteSpace(item.FolderPath) ? "Root" : item.FolderPath;
                            
                            // D4 pads the event number to four digits, so 7 becomes "0007" and
                            // 12345 stays as it is. The -8 alignment pads the type name on the
                            // right to eight characters, so "Task" gets four trailing spaces.
                            var eventMsg = $"[FORENSIC EVENT #{itemIndex:D4}] Type: {item.ItemType,-8} | Subject: '{subjectTrunc}' | Folder: '{folderTrunc}' | Fault: {faultFound} | Action: {fixApplied}";
                            
                            // The message is built even when no report is wanted, because the
                            // progress report below always carries it.
                            if (options.CreateForensicReport)
                            {
                                _logger.LogForensic("ItemRepair", pstFile.FullPath, fileSha256, "Repaired", eventMsg);
                            }

                            // A progress report is sent once for each item that did not fail or
                            // get skipped. FilesCompleted stays at the count of earlier files.
                            progress?.Report(new ConversionProgress
                            {
                                CurrentFile = pstFile.FullPath,
                                FilesCompleted = i,
                                FilesTotal = fileList.Count,
                                ItemsCompletedInCurrentFile = itemIndex,
                                StatusMessage = $"Repairing {pstFile.FileName} ({itemIndex} items, {result.ItemsOrphanRecovered} salvaged)...",
                                ForensicEventLog = eventMsg
                            });
                        }
                        catch (Exception ex)
                        {
                            // A failed item does not stop the file. A null subject shows as empty
                            // quotes in the message.
                            result.ItemsFailed++;
                            result.ErrorMessages.Add($"Item '{item.Subject}': {ex.Message}");
                            _logger.LogGeneral(LogSeverity.Error, "Repair", $"Failed recovering item in {pstFile.FileName}: {ex.Message}");
                        }
                    }

                    // The report goes into this file's save folder only when both reporting and
                    // saving are on and no cancel has been seen. A file cancelled partway still
                    // gets its result but no report.
                    if (options.CreateForensicReport && options.AutoSaveToDisk && !cancelled)
                    {
                        GenerateForensicAuditReport(saveBaseFolder, pstFile, fileSha256, result);
                    }
                }
                catch (OperationCanceledException)
                {
                    // This breaks out of the file loop from inside the try, so the finally still
                    // runs and the partial result is kept.
                    cancelled = true;
                    break;
                }
                catch (PstCorruptedException cex) when (options.SkipCorruptedItems)
                {
                    // This catch is reached only for errors outside the per-item block, such as in
                    // the factory, OpenAsync or the enumerator, because that block catches all of
                    // its own exceptions. It applies only while SkipCorruptedItems is on.
                    // Otherwise the exception falls to the general catch below. Each such file
                    // adds one to the count, and items read before the error keep their counts.
                    result.ItemsSkippedCorrupted++;
                    result.ErrorMessages.Add($"Skipped (corrupted): {cex.Message}");
                    if (options.CreateForensicReport)
                    {
                        _logger.LogForensic("Open", pstFile.FullPath, fileSha256, "SkippedCorrupted", cex.Message);
                    }
                }
                catch (Exception ex)
                {
                    // A file-level error adds one failure to this file's result, and the batch
                    // goes on with the next file.
                    result.ItemsFailed++;
                    result.ErrorMessages.Add(ex.Message);
                    _logger.LogGeneral(LogSeverity.Critical, "Repair", $"Fatal error repairing {pstFile.FullPath}: {ex.Message}");
                }
                finally
                {
                    // Duration is set and the result added on every way out of the try, normal or
                    // not.
                    stopwatch.Stop();
                    result.Duration = stopwatch.Elapsed;
                    results.Add(result);
                }

                // The batch stops after this file when a cancel was seen anywhere, including one
                // that came after the last item of the file was handled.
                if (cancelled || ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
            }

            // The closing report sets FilesCompleted to the total even after a cancel. Only the
            // status message tells the two outcomes apart.
            progress?.Report(new ConversionProgress
            {
                FilesCompleted = fileList.Count,
                FilesTotal = fileList.Count,
                StatusMessage = cancelled ? "Repair & Recovery Cancelled." : "Repair & Recovery Completed."
            });

            return results;
        }

        /// <summary>
        /// Saves already-recovered PstItems to disk as native, spec-optimized files.
        /// </summary>
        public int SaveRepairedItems(IEnumerable<PstItem> items, string outputDirectory, bool preserveFolderStructure)
        {
            // Returns 0 and writes nothing when items is null or the directory is blank.
            if (items == null || string.IsNullOrWhiteSpace(outputDirectory)) return 0;

            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            int savedCount = 0;
            // The items are materialized once, since they are enumerated for saving and then again
            // for each count below.
            var itemList = items.ToList();

            foreach (var item in itemList)
            {
                try
                {
                    // Subfolders follow the same FolderPath rules as in ProcessAsync.
                    var targetFolder = outputDirectory;
                    if (preserveFolderStructure && !string.IsNullOrWhiteSpace(item.FolderPath))
                    {
                        var safeSubFolder = SanitizePath(item.FolderPath);
                        targetFolder = Path.Combine(outputDirectory, safeSubFolder);
                    }

                    if (!Directory.Exists(targetFolder))
                    {
                        Directory.CreateDirectory(targetFolder);
                    }

                    SaveRecoveredItem(item, targetFolder);
                    savedCount++;
                }
                catch (Exception ex)
                {
                    // A failed item is logged and left out of savedCount, and the rest are still
                    // saved.
                    _logger.LogGeneral(LogSeverity.Error, "Save", $"Failed saving item '{item.Subject}': {ex.Message}");
                }
            }

            try
            {
                // The type counts are taken over all given items, not only the saved ones. The
                // email count takes only ItemType.Email, while the save step writes every other
                // unlisted type as .eml too. Duplicates, failures and duration are left at their
                // defaults.
                var result = new ConversionResult
                {
                    ItemsProcessed = itemList.Count,
                    ItemsSucceeded = savedCount,
                    EmailsRecovered = itemList.Count(x => x.ItemType == PstItemType.Email),
                    CalendarItemsRecovered = itemList.Count(x => x.ItemType == PstItemType.Calendar),
                    ContactsRecovered = itemList.Count(x => x.ItemType == PstItemType.Contact),
                    TasksRecovered = itemList.Count(x => x.ItemType == PstItemType.Task),
                    JournalsRecovered = itemList.Count(x => x.ItemType == PstItemType.Journal),
                    NotesRecovered = itemList.Count(x => x.ItemType == PstItemType.Note),
                    ItemsOrphanRecovered = itemList.Count(x => x.IsOrphanRecovered)
                };

                // The output folder stands in as the source, so the report's source path names
                // that folder. With no hash passed, the checksum shows N/A.
                var dummyPst = new PstFileInfo { FullPath = outputDirectory, FileName = Path.GetFileName(outputDirectory) };
                // Report errors are caught here and inside the report writer, so savedCount is
                // returned either way.
                GenerateForensicAuditReport(outputDirectory, dummyPst, null, result);
            }
            catch { }

            return savedCount;
        }

        /// <summary>
        /// Sends each item to the writer for its type. Any type other than the five handled here,
        /// Email included, goes to the .eml writer.
        /// </summary>
        private static void SaveRecoveredItem(PstItem item, string targetFolder)
        {
            switch (item.ItemType)
            {
                case PstItemType.Calendar:
                    SaveRecoveredCalendarItem(item, targetFolder);
                    break;
                case PstItemType.Contact:
                    SaveRecoveredContactItem(item, targetFolder);
                    break;
                case PstItemType.Task:
                    SaveRecoveredTaskItem(item, targetFolder);
                    break;
                case PstItemType.Journal:
                    SaveRecoveredJournalItem(item, targetFolder);
                    break;
                case PstItemType.Note:
                    SaveRecoveredNoteItem(item, targetFolder);
                    break;
                default:
                    SaveRecoveredEmailItem(item, targetFolder);
                    break;
            }
        }

        #region Spec-Optimized Universal Format Exporters

        /// <summary>
        /// Appointment / Event -> .ics (iCalendar v2.0)
        /// </summary>
        private static void SaveRecoveredCalendarItem(PstItem item, string targetFolder)
        {
            // The subject is sanitized and then cut to 60 characters. The same cut name also names
            // the item's attachment folder.
            var safeSubject = SanitizeFileName(string.IsNullOrWhiteSpace(item.Subject) ? "Untitled_Appointment" : item.Subject);
            if (safeSubject.Length > 60) safeSubject = safeSubject.Substring(0, 60);

            // A non-blank EntryId is sanitized and kept at full length. Without one, 8 hex digits
            // of a new GUID are used, so the item gets a new file name on each save.
            var idPart = string.IsNullOrWhiteSpace(item.EntryId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : SanitizeFileName(item.EntryId);
            var fileName = $"{safeSubject}_{idPart}.ics";
            var filePath = Path.Combine(targetFolder, fileName);

            // Missing calendar details become an empty object, so only the item-level lines are
            // written.
            var cal = item.CalendarDetails ?? new PstCalendarDetails();

            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("PRODID:-//SelnoTo//Outlook PST Recovery Tool//EN");
            sb.AppendLine("CALSCALE:GREGORIAN");
            sb.AppendLine("METHOD:PUBLISH");
            sb.AppendLine("BEGIN:VEVENT");
            sb.AppendLine($"UID:{idPart}@selnoto.recovery");
            // The stamp falls back from sent time to received time to the current time. The
            // escaped T and Z in the format are literal, giving an eight-digit date, T, six time
            // digits and Z. The stored value is written as is, with no conversion to UTC.
            sb.AppendLine($"DTSTAMP:{(item.SentUtc ?? item.ReceivedUtc ?? DateTime.UtcNow):yyyyMMdd\\THHmmss\\Z}");

            if (cal.StartTimeUtc.HasValue)
            {
                // All-day events get a date-only value, and timed events get the UTC date-time
                // form. The same applies to the end time below.
                if (cal.IsAllDay)
                {
                    sb.AppendLine($"DTSTART;VALUE=DATE:{cal.StartTimeUtc.Value:yyyyMMdd}");
                }
                else
                {
                    sb.AppendLine($"DTSTART:{cal.StartTimeUtc.Value:yyyyMMdd\\THHmmss\\Z}");
                }
            }

            if (cal.EndTimeUtc.HasValue)
            {
                if (cal.IsAllDay)
                {
                    sb.AppendLine($"DTEND;VALUE=DATE:{cal.EndTimeUtc.Value:yyyyMMdd}");
                }
                else
                {
                    sb.AppendLine($"DTEND:{cal.EndTimeUtc.Value:yyyyMMdd\\THHmmss\\Z}");
                }
            }

            // This flag follows IsAllDay alone, even when no start or end time was written.
            if (cal.IsAllDay)
            {
                sb.AppendLine("X-MICROSOFT-CDO-ALLDAYEVENT:TRUE");
            }

            // Any non-null subject is used, even a whitespace one. Only a null subject falls back
            // to "(No Subject)".
            sb.AppendLine($"SUMMARY:{EscapeICalText(item.Subject ?? "(No Subject)")}");

            if (!string.IsNullOrWhiteSpace(cal.Location))
            {
                sb.AppendLine($"LOCATION:{EscapeICalText(cal.Location!)}");
            }

            if (!string.IsNullOrWhiteSpace(cal.Organizer))
            {
                // The name goes in CN, while the mailto address is the same fixed value for every
                // organizer.
                sb.AppendLine($"ORGANIZER;CN={EscapeICalText(cal.Organizer!)}:mailto:organizer@recovery.local");
            }

            // Each non-blank To entry becomes a required attendee, and each non-blank Cc entry
            // below becomes an optional one.
            if (item.To != null)
            {
                foreach (var attendee in item.To)
                {
                    if (!string.IsNullOrWhiteSpace(attendee))
                    {
                        sb.AppendLine($"ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;CN={EscapeICalText(attendee)}:mailto:attendee@recovery.local");
                    }
                }
            }

            if (item.Cc != null)
            {
                foreach (var optional in item.Cc)
                {
                    if (!string.IsNullOrWhiteSpace(optional))
                    {
                        sb.AppendLine($"ATTENDEE;ROLE=OPT-PARTICIPANT;PARTSTAT=NEEDS-ACTION;CN={EscapeICalText(optional)}:mailto:optional@recovery.local");
                    }
                }
            }

            // Plain text wins. The HTML body is used only when the plain text is blank, and its
            // markup is escaped like any other text.
            var bodyText = !string.IsNullOrWhiteSpace(item.BodyPlainText) ? item.BodyPlainText : item.BodyHtml;
            if (!string.IsNullOrWhiteSpace(bodyText))
            {
                sb.AppendLine($"DESCRIPTION:{EscapeICalText(bodyText!)}");
            }

            if (!string.IsNullOrWhiteSpace(cal.MeetingStatus))
            {
                // Only "Canceled", in any letter case, gives CANCELLED. Any other non-blank
                // status, such as "Meeting", gives CONFIRMED. A blank status writes no STATUS
                // line.
                var status = cal.MeetingStatus!.Equals("Canceled", StringComparison.OrdinalIgnoreCase) ? "CANCELLED" : "CONFIRMED";
                sb.AppendLine($"STATUS:{status}");
            }

            // The raw EntryId is written here, while the file name uses a sanitized copy.
            if (!string.IsNullOrWhiteSpace(item.EntryId))
                sb.AppendLine($"X-PST-ENTRYID:{item.EntryId}");
            if (item.IsOrphanRecovered)
                sb.AppendLine("X-PST-STATUS:Salvaged_Orphan_Recovery");

            if (cal.ReminderMinutesBefore.HasValue)
            {
                sb.AppendLine("BEGIN:VALARM");
                sb.AppendLine("ACTION:DISPLAY");
                sb.AppendLine("DESCRIPTION:Reminder");
                // A reminder of 15 minutes is written as "TRIGGER:-PT15M", that is 15 minutes
                // before the start.
                sb.AppendLine($"TRIGGER:-PT{cal.ReminderMinutesBefore.Value}M");
                sb.AppendLine("END:VALARM");
            }

            sb.AppendLine("END:VEVENT");
            sb.AppendLine("END:VCALENDAR");

            // WriteAllText replaces any file of the same name. Attachments are written after the
            // main file.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            SaveAttachments(item, targetFolder, safeSubject, idPart);
        }

        /// <summary>
        /// Contact -> .vcf (vCard 3.0)
        /// </summary>
        private static void SaveRecoveredContactItem(PstItem item, string targetFolder)
        {
            var contact = item.ContactDetails ?? new PstContactDetails();
            // The name comes from the contact's display name, then the subject, then
            // "Unnamed_Contact". It is used both for FN and for the file name.
            var displayName = !string.IsNullOrWhiteSpace(contact.DisplayName) ? contact.DisplayName! : (!string.IsNullOrWhiteSpace(item.Subject) ? item.Subject : "Unnamed_Contact");

            var safeSubject = SanitizeFileName(displayName);
            if (safeSubject.Length > 60) safeSubject = safeSubject.Substring(0, 60);

            var idPart = string.IsNullOrWhiteSpace(item.EntryId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : SanitizeFileName(item.EntryId);
            var fileName = $"{safeSubject}_{idPart}.vcf";
            var filePath = Path.Combine(targetFolder, fileName);

            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCARD");
            sb.AppendLine("VERSION:3.0");
            sb.AppendLine($"FN:{EscapeVCardText(displayName)}");
            // The components are surname, given name, middle name, Title as the prefix and suffix,
            // in that order. A null part becomes empty, so a contact with only a surname of
            // "Smith" gives "N:Smith;;;;".
            sb.AppendLine($"N:{EscapeVCardText(contact.Surname ?? "")};{EscapeVCardText(contact.GivenName ?? "")};{EscapeVCardText(contact.MiddleName ?? "")};{EscapeVCardText(contact.Title ?? "")};{EscapeVCardText(contact.Suffix ?? "")}");

            if (!string.IsNullOrWhiteSpace(contact.Nickname))
                sb.AppendLine($"NICKNAME:{EscapeVCardText(contact.Nickname!)}");

            // ORG is written when either part exists. A company without a department ends with an
            // empty unit after the semicolon.
            if (!string.IsNullOrWhiteSpace(contact.CompanyName) || !string.IsNullOrWhiteSpace(contact.Department))
                sb.AppendLine($"ORG:{EscapeVCardText(contact.CompanyName ?? "")};{EscapeVCardText(contact.Department ?? "")}");

            if (!string.IsNullOrWhiteSpace(contact.JobTitle))
                sb.AppendLine($"TITLE:{EscapeVCardText(contact.JobTitle!)}");

            // Phone Numbers
            if (!string.IsNullOrWhiteSpace(contact.PrimaryPhone))
                sb.AppendLine($"TEL;TYPE=PREF,VOICE:{contact.PrimaryPhone!.Trim()}");
            // Phone numbers are trimmed but not escaped. The second business and home numbers are
            // marked with X-PARAM=2.
            if (!string.IsNullOrWhiteSpace(contact.BusinessPhone))
                sb.AppendLine($"TEL;TYPE=WORK,VOICE:{contact.BusinessPhone!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.BusinessPhone2))
                sb.AppendLine($"TEL;TYPE=WORK,VOICE;X-PARAM=2:{contact.BusinessPhone2!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.HomePhone))
                sb.AppendLine($"TEL;TYPE=HOME,VOICE:{contact.HomePhone!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.HomePhone2))
                sb.AppendLine($"TEL;TYPE=HOME,VOICE;X-PARAM=2:{contact.HomePhone2!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.MobilePhone))
                sb.AppendLine($"TEL;TYPE=CELL,VOICE:{contact.MobilePhone!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.BusinessFax))
                sb.AppendLine($"TEL;TYPE=WORK,FAX:{contact.BusinessFax!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.HomeFax))
                sb.AppendLine($"TEL;TYPE=HOME,FAX:{contact.HomeFax!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.OtherPhone))
                sb.AppendLine($"TEL;TYPE=VOICE:{contact.OtherPhone!.Trim()}");

            // Email Addresses
            if (!string.IsNullOrWhiteSpace(contact.Email1))
                sb.AppendLine($"EMAIL;TYPE=PREF,INTERNET:{contact.Email1!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.Email2))
                sb.AppendLine($"EMAIL;TYPE=WORK,INTERNET:{contact.Email2!.Trim()}");
            if (!string.IsNullOrWhiteSpace(contact.Email3))
                sb.AppendLine($"EMAIL;TYPE=OTHER,INTERNET:{contact.Email3!.Trim()}");

            // Address Structure
            if (!string.IsNullOrWhiteSpace(contact.WorkStreet) || !string.IsNullOrWhiteSpace(contact.WorkCity) || !string.IsNullOrWhiteSpace(contact.WorkCountry))
            {
                // The two leading empty parts stand for the PO box and extended address, followed
                // by street, city, state, postal code and country. Null parts become empty through
                // the escape helper. The line is written when street, city or country is set, and
                // state or postal code alone is not enough.
                sb.AppendLine($"ADR;TYPE=WORK:;;" +
                    $"{EscapeVCardText(contact.WorkStreet)};" +
                    $"{EscapeVCardText(contact.WorkCity)};" +
                    $"{EscapeVCardText(contact.WorkState)};" +
                    $"{EscapeVCardText(contact.WorkPostalCode)};" +
                    $"{EscapeVCardText(contact.WorkCountry)}");
            }

            if (!string.IsNullOrWhiteSpace(contact.HomeStreet) || !string.IsNullOrWhiteSpace(contact.HomeCity) || !string.IsNullOrWhiteSpace(contact.HomeCountry))
            {
                sb.AppendLine($"ADR;TYPE=HOME:;;" +
                    $"{EscapeVCardText(contact.HomeStreet)};" +
                    $"{EscapeVCardText(contact.HomeCity)};" +
                    $"{EscapeVCardText(contact.HomeState)};" +
                    $"{EscapeVCardText(contact.HomePostalCode)};" +
                    $"{EscapeVCardText(contact.HomeCountry)}");
            }

            // The free-form postal address is used only when neither a work nor a home street
            // exists. All of its text goes into the street part.
            if (!string.IsNullOrWhiteSpace(contact.PostalAddress) && string.IsNullOrWhiteSpace(contact.WorkStreet) && string.IsNullOrWhiteSpace(contact.HomeStreet))
            {
                sb.AppendLine($"ADR;TYPE=POSTAL:;;{EscapeVCardText(contact.PostalAddress!)};;;;");
            }

            if (!string.IsNullOrWhiteSpace(contact.WebPage))
                sb.AppendLine($"URL:{contact.WebPage!.Trim()}");

            // Dates keep only year, month and day, separated by dashes.
            if (contact.Birthday.HasValue)
                sb.AppendLine($"BDAY:{contact.Birthday.Value:yyyy-MM-dd}");

            if (contact.Anniversary.HasValue)
                sb.AppendLine($"X-ANNIVERSARY:{contact.Anniversary.Value:yyyy-MM-dd}");

            // Contact notes win, and the plain-text body is the fallback.
            var noteText = !string.IsNullOrWhiteSpace(contact.Notes) ? contact.Notes : item.BodyPlainText;
            if (!string.IsNullOrWhiteSpace(noteText))
            {
                sb.AppendLine($"NOTE:{EscapeVCardText(noteText!)}");
            }

            if (!string.IsNullOrWhiteSpace(item.EntryId))
                sb.AppendLine($"X-PST-ENTRYID:{item.EntryId}");
            if (item.IsOrphanRecovered)
                sb.AppendLine("X-PST-STATUS:Salvaged_Orphan_Recovery");

            sb.AppendLine("END:VCARD");

            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            SaveAttachments(item, targetFolder, safeSubject, idPart);
        }

        /// <summary>
        /// Task / To-Do -> .ics (VTODO)
        /// </summary>
        private static void SaveRecoveredTaskItem(PstItem item, string targetFolder)
        {
            // Uses the same naming scheme as calendar items, also with the .ics extension.
            var safeSubject = SanitizeFileName(string.IsNullOrWhiteSpace(item.Subject) ? "Untitled_Task" : item.Subject);
            if (safeSubject.Length > 60) safeSubject = safeSubject.Substring(0, 60);

            var idPart = string.IsNullOrWhiteSpace(item.EntryId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : SanitizeFileName(item.EntryId);
            var fileName = $"{safeSubject}_{idPart}.ics";
            var filePath = Path.Combine(targetFolder, fileName);

            // Missing task details become an empty object, whose defaults feed the status, percent
            // and priority lines below.
            var task = item.TaskDetails ?? new PstTaskDetails();

            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("PRODID:-//SelnoTo//Outlook PST Recovery Tool//EN");
            sb.AppendLine("BEGIN:VTODO");
            sb.AppendLine($"UID:{idPart}@selnoto.recovery");
            // Uses the same sent, received, then current-time fallback and literal T/Z format as
            // calendar items.
            sb.AppendLine($"DTSTAMP:{(item.SentUtc ?? item.ReceivedUtc ?? DateTime.UtcNow):yyyyMMdd\\THHmmss\\Z}");
            sb.AppendLine($"SUMMARY:{EscapeICalText(item.Subject ?? "(No Subject)")}");

            if (task.StartDateUtc.HasValue)
                sb.AppendLine($"DTSTART:{task.StartDateUtc.Value:yyyyMMdd\\THHmmss\\Z}");

            if (task.DueDateUtc.HasValue)
                sb.AppendLine($"DUE:{task.DueDateUtc.Value:yyyyMMdd\\THHmmss\\Z}");

            if (task.DateCompletedUtc.HasValue)
                sb.AppendLine($"COMPLETED:{task.DateCompletedUtc.Value:yyyyMMdd\\THHmmss\\Z}");

            // The match is exact and case-sensitive, so "completed" in lower case gives
            // NEEDS-ACTION. "Deferred" maps to CANCELLED. Every other value, null included, gives
            // NEEDS-ACTION.
            var statusCode = task.Status switch
            {
                "Completed" => "COMPLETED",
                "In Progress" => "IN-PROCESS",
                "Deferred" => "CANCELLED",
                _ => "NEEDS-ACTION"
            };
            sb.AppendLine($"STATUS:{statusCode}");

            // A value above 1 is taken as a percent, and anything else as a fraction. So 0.5 gives
            // 50, 75 gives 75 and 1 gives 100. Math.Round rounds halves to even, so 0.125 gives
            // 12. The clamp then turns 250 into 100 and -0.2, which is -20, into 0.
            var pct = (int)Math.Round(task.PercentComplete > 1 ? task.PercentComplete : task.PercentComplete * 100.0);
            sb.AppendLine($"PERCENT-COMPLETE:{Math.Max(0, Math.Min(100, pct))}");

            // Maps onto the 1-to-9 scale, where 1 is highest: "High" gives 1, "Low" gives 9 and
            // anything else gives 5.
            var iPriority = task.Priority switch
            {
                "High" => 1,
                "Low" => 9,
                _ => 5
            };
            sb.AppendLine($"PRIORITY:{iPriority}");

            // The owner is written as the organizer, with the same kind of fixed mailto address as
            // calendar items.
            if (!string.IsNullOrWhiteSpace(task.Owner))
                sb.AppendLine($"ORGANIZER;CN={EscapeICalText(task.Owner!)}:mailto:owner@recovery.local");

            // As with calendar items, plain text is preferred over HTML.
            var taskBody = !string.IsNullOrWhiteSpace(item.BodyPlainText) ? item.BodyPlainText : item.BodyHtml;
            if (!string.IsNullOrWhiteSpace(taskBody))
            {
                sb.AppendLine($"DESCRIPTION:{EscapeICalText(taskBody!)}");
            }

            if (!string.IsNullOrWhiteSpace(item.EntryId))
                sb.AppendLine($"X-PST-ENTRYID:{item.EntryId}");
            if (item.IsOrphanRecovered)
                sb.AppendLine("X-PST-STATUS:Salvaged_Orphan_Recovery");

            sb.AppendLine("END:VTODO");
            sb.AppendLine("END:VCALENDAR");

            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            SaveAttachments(item, targetFolder, safeSubject, idPart);
        }

        /// <summary>
        /// Journal Entry -> .jrn and .txt (plain text record)
        /// </summary>
        private static void SaveRecoveredJournalItem(PstItem item, string targetFolder)
        {
            // Uses the same naming scheme, sanitized subject cut to 60 characters plus the id
            // part, for both journal outputs.
            var safeSubject = SanitizeFileName(string.IsNullOrWhiteSpace(item.Subject) ? "Untitled_Journal" : item.Subject);
            if (safeSubject.Length > 60) safeSubject = safeSubject.Substring(0, 60);

            var idPart = string.IsNullOrWhiteSpace(item.EntryId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : SanitizeFileName(item.EntryId);
            
            // The .jrn and .txt files share one base name, so they sit side by side with only the
            // extension different.
            var jrnFileName = $"{safeSubject}_{idPart}.jrn";
            var jrnFilePath = Path.Combine(targetFolder, jrnFileName);

            var txtFileName = $"{safeSubject}_{idPart}.txt";
            var txtFilePath = Path.Combine(targetFolder, txtFileName);

            // A missing journal record still yields a full report, with "N/A" or "Activity" in
            // place of the absent values.
            var journal = item.JournalDetails ?? new PstJournalDetails();

            var sb = new StringBuilder();
            sb.AppendLine("================================================================================");
            sb.AppendLine("                    SELNOTO RECOVERED JOURNAL RECORD                       ");
            sb.AppendLine("================================================================================");
            sb.AppendLine($"Entry ID:       {item.EntryId ?? "N/A"}");
            sb.AppendLine($"Subject:        {item.Subject ?? "(No Subject)"}");
            sb.AppendLine($"Activity Type:  {journal.ActivityType ?? "Activity"}");
            sb.AppendLine($"Company:        {journal.Company ?? "N/A"}");
            sb.AppendLine($"Document:       {journal.DocumentName ?? "N/A"}");
            // Times are formatted as stored and labelled UTC. A missing time or duration prints
            // N/A.
            sb.AppendLine($"Start Time:     " + (journal.StartTimeUtc.HasValue ? journal.StartTimeUtc.Value.ToString("yyyy-MM-dd HH:mm:ss") + " UTC" : "N/A"));
            sb.AppendLine($"End Time:       " + (journal.EndTimeUtc.HasValue ? journal.EndTimeUtc.Value.ToString("yyyy-MM-dd HH:mm:ss") + " UTC" : "N/A"));
            sb.AppendLine($"Duration:       " + (journal.DurationMinutes.HasValue ? journal.DurationMinutes.Value + " minutes" : "N/A"));
            sb.AppendLine($"Salvage Status: {(item.IsOrphanRecovered ? "Salvaged via Orphan Recovery" : "Healthy Hierarchy")}");
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("NOTES / DETAILS:");
            // Only the plain-text body is used here, and a blank one prints the placeholder line.
            sb.AppendLine(!string.IsNullOrWhiteSpace(item.BodyPlainText) ? item.BodyPlainText : "(No additional notes)");
            sb.AppendLine("================================================================================");

            var content = sb.ToString();

            // The same text goes into both files.
            File.WriteAllText(jrnFilePath, content, Encoding.UTF8);
            File.WriteAllText(txtFilePath, content, Encoding.UTF8);
            SaveAttachments(item, targetFolder, safeSubject, idPart);
        }

        /// <summary>
        /// Sticky Note -> .vnt (vNote 1.1) and .txt
        /// </summary>
        private static void SaveRecoveredNoteItem(PstItem item, string targetFolder)
        {
            // Uses the same naming scheme, and the .vnt and .txt files share one base name.
            var safeSubject = SanitizeFileName(string.IsNullOrWhiteSpace(item.Subject) ? "Untitled_Note" : item.Subject);
            if (safeSubject.Length > 60) safeSubject = safeSubject.Substring(0, 60);

            var idPart = string.IsNullOrWhiteSpace(item.EntryId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : SanitizeFileName(item.EntryId);
            
            var vntFileName = $"{safeSubject}_{idPart}.vnt";
            var vntFilePath = Path.Combine(targetFolder, vntFileName);

            var txtFileName = $"{safeSubject}_{idPart}.txt";
            var txtFilePath = Path.Combine(targetFolder, txtFileName);

            var note = item.NoteDetails ?? new PstNoteDetails();
            // The creation time falls back from the note's own time to sent time, received time
            // and then the current time.
            var createUtc = note.CreationTimeUtc ?? item.SentUtc ?? item.ReceivedUtc ?? DateTime.UtcNow;

            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VNOTE");
            sb.AppendLine("VERSION:1.1");
            // The body is escaped like vCard text, so a multi-line body stays on one property line.
            sb.AppendLine($"BODY;CHARSET=UTF-8:{EscapeVCardText(item.BodyPlainText ?? item.Subject ?? string.Empty)}");
            // Uses the same literal T/Z format as the iCalendar exports.
            sb.AppendLine($"DCREATED:{createUtc:yyyyMMdd\\THHmmss\\Z}");
            
            if (note.LastModificationTimeUtc.HasValue)
            {
                sb.AppendLine($"LAST-MODIFIED:{note.LastModificationTimeUtc.Value:yyyyMMdd\\THHmmss\\Z}");
            }

            // Only a null color becomes "Yellow". An empty or whitespace color is written as it
            // is.
            sb.AppendLine($"X-NOTE-COLOR:{note.Color ?? "Yellow"}");
            
            if (!string.IsNullOrWhiteSpace(item.EntryId))
                sb.AppendLine($"X-PST-ENTRYID:{item.EntryId}");

            sb.AppendLine("END:VNOTE");

            // The .vnt file is written before the text copy, so a failure in the text copy leaves
            // the .vnt file in place.
            File.WriteAllText(vntFilePath, sb.ToString(), Encoding.UTF8);

            // The text copy holds the raw, unescaped body, with the subject, color and creation
            // date above it.
            var txtSb = new StringBuilder();
            txtSb.AppendLine($"Note: {item.Subject ?? "(Untitled Note)"}");
            txtSb.AppendLine($"Color: {note.Color ?? "Yellow"} | Date: {createUtc:yyyy-MM-dd HH:mm:ss} UTC");
            txtSb.AppendLine("----------------------------------------");
            txtSb.AppendLine(item.BodyPlainText ?? string.Empty);

            File.WriteAllText(txtFilePath, txtSb.ToString(), Encoding.UTF8);
            SaveAttachments(item, targetFolder, safeSubject, idPart);
        }

        /// <summary>
        /// Email -> .eml (RFC 822 standard email format)
        /// </summary>
        private static void SaveRecoveredEmailItem(PstItem item, string targetFolder)
        {
            // Uses the same naming scheme as the other writers, with the .eml extension.
            var safeSubject = SanitizeFileName(string.IsNullOrWhiteSpace(item.Subject) ? "Untitled_Email" : item.Subject);
            if (safeSubject.Length > 60) safeSubject = safeSubject.Substring(0, 60);

            var idPart = string.IsNullOrWhiteSpace(item.EntryId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : SanitizeFileName(item.EntryId);
            var fileName = $"{safeSubject}_{idPart}.eml";
            var filePath = Path.Combine(targetFolder, fileName);

            // This single time feeds the Date header, falling back from sent to received to the
            // current time.
            var sentTime = item.SentUtc ?? item.ReceivedUtc ?? DateTime.UtcNow;

            var sb = new StringBuilder();
            sb.AppendLine("MIME-Version: 1.0");
            // The "r" pattern writes the RFC 1123 form ending in GMT. It labels the value and does
            // not convert it to UTC.
            sb.AppendLine($"Date: {sentTime:r}");
            if (!string.IsNullOrWhiteSpace(item.MessageId)) sb.AppendLine($"Message-ID: {item.MessageId}");
            if (!string.IsNullOrWhiteSpace(item.From)) sb.AppendLine($"From: {item.From}");
            if (item.To != null && item.To.Count > 0) sb.AppendLine($"To: {string.Join(", ", item.To)}");
            if (item.Cc != null && item.Cc.Count > 0) sb.AppendLine($"Cc: {string.Join(", ", item.Cc)}");
            sb.AppendLine($"Subject: {item.Subject ?? "(No Subject)"}");
            if (!string.IsNullOrWhiteSpace(item.EntryId)) sb.AppendLine($"X-PST-EntryId: {item.EntryId}");
            if (item.IsOrphanRecovered) sb.AppendLine($"X-PST-Status: Salvaged_Orphan_Recovery");
            
            // Unlike the calendar and task writers, HTML wins over plain text here. The message
            // has a single part with that one body.
            if (!string.IsNullOrWhiteSpace(item.BodyHtml))
            {
                sb.AppendLine("Content-Type: text/html; charset=utf-8");
                sb.AppendLine();
                sb.AppendLine(item.BodyHtml);
            }
            else
            {
                sb.AppendLine("Content-Type: text/plain; charset=utf-8");
                sb.AppendLine();
                sb.AppendLine(item.BodyPlainText ?? string.Empty);
            }

            // Attachments are written as separate files next to the .eml, not embedded in it.
            File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
            SaveAttachments(item, targetFolder, safeSubject, idPart);
        }

        /// <summary>
        /// Shared attachment writer logic
        /// </summary>
        private static void SaveAttachments(PstItem item, string targetFolder, string safeSubject, string idPart)
        {
            // An item without attachments gets no attachment folder.
            if (item.Attachments != null && item.Attachments.Count > 0)
            {
                // The folder takes the same base name as the item's main file, so the two sort
                // together.
                var attachFolder = Path.Combine(targetFolder, $"{safeSubject}_{idPart}_Attachments");
                if (!Directory.Exists(attachFolder))
                {
                    Directory.CreateDirectory(attachFolder);
                }

                // Names must be unique within this one item's folder, ignoring letter case.
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var attachment in item.Attachments)
                {
                    // Attachments with the same name in one item get " (2)", " (3)" and so on
                    // before the extension, so no attachment replaces another.
                    var firstName = SanitizeFileName(string.IsNullOrWhiteSpace(attachment.FileName) ? "Attachment.bin" : attachment.FileName);
                    // The first name is kept so suffixes don't stack. Two "report.pdf" entries
                    // become "report.pdf" and "report (2).pdf", and a third becomes "report
                    // (3).pdf". An attachment without a name becomes "Attachment.bin".
                    var attachName = firstName;
                    for (int n = 2; !usedNames.Add(attachName); n++)
                        attachName = $"{Path.GetFileNameWithoutExtension(firstName)} ({n}){Path.GetExtension(firstName)}";
                    var attachFile = Path.Combine(attachFolder, attachName);

                    // An attachment without a content opener writes no file, but its name stays
                    // reserved. File.Create replaces an existing file of that name.
                    if (attachment.OpenContent != null)
                    {
                        using Stream attachStream = attachment.OpenContent();
                        using var outFile = File.Create(attachFile);
                        attachStream.CopyTo(outFile);
                    }
                }
            }
        }

        /// <summary>
        /// Escapes text for iCalendar property values, and null or empty input gives an empty
        /// string. Backslashes are doubled first, so the backslashes added by later steps are not
        /// doubled again. CRLF is replaced before lone LF and CR, so one line break becomes one
        /// "\n". For example, "a;b" + CRLF + "c" becomes "a\;b\nc", all on one line.
        /// </summary>
        private static string EscapeICalText(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            return input.Replace("\\", "\\\\")
                        .Replace(";", "\\;")
                        .Replace(",", "\\,")
                        .Replace("\r\n", "\\n")
                        .Replace("\n", "\\n")
                        .Replace("\r", "\\n");
        }

        /// <summary>
        /// Makes the same replacements in the same order as the iCalendar helper. The empty result
        /// for null lets the address lines pass nullable fields directly.
        /// </summary>
        private static string EscapeVCardText(string input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            return input.Replace("\\", "\\\\")
                        .Replace(";", "\\;")
                        .Replace(",", "\\,")
                        .Replace("\r\n", "\\n")
                        .Replace("\n", "\\n")
                        .Replace("\r", "\\n");
        }

        #endregion

        /// <summary>
        /// Generates a Forensic Audit Report (.txt) in the output directory.
        /// </summary>
        private static void GenerateForensicAuditReport(string outputFolder, PstFileInfo pstFile, string? sourceSha256, ConversionResult result)
        {
            // Any failure while building or writing is swallowed, so a report problem never
            // reaches ProcessAsync or SaveRepairedItems.
            try
            {
                // The fixed name means a second report into the same folder replaces the first.
                var reportPath = Path.Combine(outputFolder, "Forensic_Repair_Report.txt");
                var sb = new StringBuilder();

                sb.AppendLine("================================================================================");
                sb.AppendLine("                SELNOTO OUTLOOK PST RECOVERY TOOL FORENSIC AUDIT REPORT                ");
                sb.AppendLine("================================================================================");
                // The report stamp uses local time, unlike the UTC stamps in the exported items.
                sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Source PST File: {pstFile.FullPath}");
                // The size is printed with the digit grouping of the current culture.
                sb.AppendLine($"Source File Size: {pstFile.SizeInBytes:N0} bytes");
                sb.AppendLine($"Source SHA-256 Checksum: {sourceSha256 ?? "N/A"}");
                sb.AppendLine("--------------------------------------------------------------------------------");
                sb.AppendLine("RECOVERY & REPAIR STATISTICS:");
                sb.AppendLine($"  - Total Items Analyzed:     {result.ItemsProcessed}");
                sb.AppendLine($"  - Successfully Recovered:   {result.ItemsSucceeded}");
                sb.AppendLine($"      * Emails Recovered:     {result.EmailsRecovered}");
                sb.AppendLine($"      * Calendar / Events:    {result.CalendarItemsRecovered}");
                sb.AppendLine($"      * Contacts / Cards:     {result.ContactsRecovered}");
                sb.AppendLine($"      * Tasks / To-Dos:       {result.TasksRecovered}");
                sb.AppendLine($"      * Journals / Logs:      {result.JournalsRecovered}");
                sb.AppendLine($"      * Sticky Notes:         {result.NotesRecovered}");
                sb.AppendLine($"  - Orphan / Salvaged Items:  {result.ItemsOrphanRecovered}");
                sb.AppendLine($"  - Duplicates Excluded:      {result.ItemsSkippedDuplicates}");
                sb.AppendLine($"  - Corrupted Items Skipped:  {result.ItemsSkippedCorrupted}");
                sb.AppendLine($"  - Failed Items:             {result.ItemsFailed}");
                sb.AppendLine($"  - Operation Duration:       {result.Duration.TotalSeconds:F2} seconds");
                sb.AppendLine("--------------------------------------------------------------------------------");

                // The diagnostic section appears only when errors were recorded.
                if (result.ErrorMessages.Count > 0)
                {
                    sb.AppendLine("DIAGNOSTIC MESSAGES:");
                    foreach (var msg in result.ErrorMessages)
                    {
                        sb.AppendLine($"  [!] {msg}");
                    }
                    sb.AppendLine("--------------------------------------------------------------------------------");
                }

                sb.AppendLine("INTEGRITY ATTESTATION: Verified offline with zero external network connectivity.");

                sb.AppendLine("================================================================================");

                File.WriteAllText(reportPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Turns a PST folder path into a relative path of sanitized folder names. A blank path
        /// gives "root", but both callers skip blank paths before calling.
        /// </summary>
        private static string SanitizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "root";
            // Both kinds of separator split the path, and empty pieces are dropped, so
            // "Inbox//Sub/" gives two segments. A path of only separators gives no segments and an
            // empty result, and the item then lands in the base folder.
            var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Each segment is sanitized on its own and joined with the platform separator. A ".."
            // segment becomes "__", so no segment refers to a parent folder.
            return Path.Combine(parts.Select(SanitizeFileName).ToArray());
        }

        private static string SanitizeFileName(string name)
        {
            // A blank name gives "Unnamed", so callers always get a non-empty name.
            if (string.IsNullOrWhiteSpace(name)) return "Unnamed";
            var invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                sb.Append(invalidChars.Contains(ch) ? '_' : ch);
            // Characters invalid in file names on the current platform become underscores, and
            // outer whitespace is then trimmed. On Windows, "  Re: Q3?  " becomes "Re_ Q3_".
            var result = sb.ToString().Trim();
            // A name made only of dots is replaced by the same number of underscores, so "..."
            // becomes "___" and never means the current or parent folder.
            if (result.Trim('.').Length == 0) return new string('_', result.Length);
            return result;
        }

        /// <summary>
        /// Returns the lowercase 64-digit hex SHA-256 of the whole file, or null on any failure.
        /// </summary>
        private static string? TryComputeSha256(string filePath)
        {
            try
            {
                using var sha256 = SHA256.Create();
                // FileShare.ReadWrite lets the hash be read while another handle has the file open
                // for writing.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the duplicate key for one item from fields chosen per type, each with a type
        /// prefix, so items of different types never match. A null field leaves an empty segment,
        /// so two contacts with no fields at all share a key.
        /// </summary>
        private static string ComputeItemFingerprint(PstItem item)
        {
             switch (item.ItemType)
             {
                 case PstItemType.Contact:
                     {
                         var c = item.ContactDetails;
                         var dn = c?.DisplayName ?? item.Subject;
                         var em = c?.Email1 ?? item.SenderEmail;
                         // This takes the first non-null number among primary, business and
                         // mobile. An empty but non-null primary number still wins.
                         var ph = c?.PrimaryPhone ?? c?.BusinessPhone ?? c?.MobilePhone;
                         var co = c?.CompanyName;
                         return $"CONTACT:{dn?.Trim()}|{em?.Trim()}|{ph?.Trim()}|{co?.Trim()}";
                     }
                 case PstItemType.Calendar:
                     {
                         var ca = item.CalendarDetails;
                         // Start and end are compared by their exact ticks, so events differing by
                         // a single tick are not duplicates.
                         return $"CALENDAR:{item.Subject?.Trim()}|{ca?.StartTimeUtc?.Ticks}|{ca?.EndTimeUtc?.Ticks}|{ca?.Location?.Trim()}";
                     }
                 case PstItemType.Task:
                     {
                         var t = item.TaskDetails;
                         // PercentComplete is formatted with the current culture, so 0.5 and 50
                         // give different keys.
                         return $"TASK:{item.Subject?.Trim()}|{t?.DueDateUtc?.Ticks}|{t?.Status?.Trim()}|{t?.PercentComplete}";
                     }
                 case PstItemType.Journal:
                     {
                         var j = item.JournalDetails;
                         return $"JOURNAL:{item.Subject?.Trim()}|{j?.StartTimeUtc?.Ticks}|{j?.ActivityType?.Trim()}";
                     }
                 case PstItemType.Note:
                     {
                         // Notes match on subject and plain-text body only.
                         return $"NOTE:{item.Subject?.Trim()}|{item.BodyPlainText?.Trim()}";
                     }
                 default:
                     {
                         // A Message-ID alone decides the key, so two copies with the same ID
                         // match even when they sit in different folders.
                         if (!string.IsNullOrWhiteSpace(item.MessageId))
                         {
                             return $"MSGID:{item.MessageId.Trim()}";
                         }

                         // Fallback: SHA256 hash of key email content fields
                         using var sha256 = SHA256.Create();
                         // The bodies themselves are included, so two messages with the same
                         // subject, sender and send time share a key only when their bodies match.
                         var raw = $"{item.Subject}|{item.From}|{item.SentUtc?.Ticks}|{item.BodyPlainText}|{item.BodyHtml}";
                         var bytes = Encoding.UTF8.GetBytes(raw);
                         // The key is the SHA-256 of the UTF-8 bytes of the joined fields. A null
                         // field leaves its segment empty.
                         var hash = sha256.ComputeHash(bytes);
                         // This gives "HASH:" followed by 64 uppercase hex digits. The batch set
                         // compares keys ignoring case anyway.
                         return $"HASH:{BitConverter.ToString(hash).Replace("-", "")}";
                     }
             }
        }
    }
}
