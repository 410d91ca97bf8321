/*
 * Runs ConversionService end to end on PST files written on the fly into a temporary folder: a
 * batch mixing two good files and a text file, a pre-cancelled run, auto-save to disk, and saving
 * held items afterwards in tree and flat layouts. Each test checks counters, recovered items and
 * the files and report produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OutlookPstRecoveryTool.Services.Logging;
using PstProcessor.Core.Models;
using PstProcessor.Services.Conversion;
using PstProcessor.Services.Pst;
using Xunit;

namespace OutlookPstRecoveryTool.Tests
{
    public class ConversionServiceTests : TempFolderTest
    {
        private readonly ConversionService _service;

        public ConversionServiceTests()
        {
            // As App.ConfigureServices joins them.
            var logger = new NLogLoggingService();
            // One logger instance goes to both the reader factory and the service.
            _service = new ConversionService(new PstReaderFactory(new PstHeaderDetector(), logger), logger);
        }

        /// <summary>
        /// Never created unless something is saved; the in-memory test asserts it stays absent.
        /// </summary>
        private string Output => Path.Combine(_dir, "out");

        /// <summary>The options MainWorkspaceViewModel passes for Repair &amp; Recover.</summary>
        private ConversionOptions ViewModelOptions(bool autoSave = false) => new ConversionOptions
        {
            OutputDirectory = Output,
            PreserveFolderStructure = true,
            SkipCorruptedItems = true,
            DeepCarvingEnabled = true,
            RemoveDuplicates = true,
            CreateForensicReport = true,
            AutoSaveToDisk = autoSave
        };

        /// <summary>
        /// Writes the shared sample with permutation encryption and one orphaned message; the
        /// optional callback gets the writer and the Inbox folder id to add messages before the
        /// file is written. Without extras the file yields 7 items.
        /// </summary>
        private PstFileInfo Sample(string name, bool unicode = true, Action<PstFileWriter, uint> extra = null)
        {
            string path = Path.Combine(_dir, name);
            SamplePst.Write(path, unicode, crypt: 1, orphan: true, extra);
            return new PstFileInfo { FullPath = path, FileName = name, SizeInBytes = new FileInfo(path).Length };
        }

        [Fact]
        public async Task ProcessAsync_RecoversEachFileInOrderIntoMemory()
        {
            // Adds a mail reusing the sample report's Message-ID, so 6 regular items plus 1 orphan
            // plus this one give 8 processed; the copy is skipped as a duplicate, leaving 7, of
            // which 2 are emails (the report and the orphan).
            var first = Sample("first.pst", extra: (pst, inbox) => pst.AddMessage(inbox, SamplePst.Mail("Re-sent report", "<report-1@example.com>")));
            string notPst = Path.Combine(_dir, "notes.pst");
            // A text file named .pst must give a failed result with exactly one error and keep the
            // batch going.
            File.WriteAllText(notPst, "not an Outlook file, only some text long enough to be read as a header");
            string otherPath = Path.Combine(_dir, "other.pst");
            // Built by hand as an ANSI file with cyclic encryption; its second mail reuses
            // first.pst's Message-ID, so the duplicate check must carry across files: 2 processed,
            // 1 kept, 1 skipped.
            var other = new PstFileWriter(unicode: false, cryptMethod: 2);
            uint inbox = other.AddFolder(PstFileWriter.RootFolderNid, "Inbox");
            other.AddMessage(inbox, SamplePst.Mail("Other mail", "<other@example.com>"));
            other.AddMessage(inbox, SamplePst.Mail("Forwarded report", "<report-1@example.com>"));
            other.Write(otherPath);
            var files = new[] { first, new PstFileInfo { FullPath = notPst, FileName = "notes.pst" }, new PstFileInfo { FullPath = otherPath, FileName = "other.pst" } };
            var progress = new ListProgress<ConversionProgress>();

            var results = await _service.ProcessAsync(files, ViewModelOptions(), progress);

            // Results come back one per input, in input order, including the failed file.
            Assert.Equal(files.Select(f => f.FullPath), results.Select(r => r.SourcePstPath));
            var r0 = results[0];
            Assert.True(r0.Success);
            Assert.Equal((8, 7, 1, 1), (r0.ItemsProcessed, r0.ItemsSucceeded, r0.ItemsSkippedDuplicates, r0.ItemsOrphanRecovered));
            Assert.Equal((2, 1, 1, 1, 1, 1), (r0.EmailsRecovered, r0.CalendarItemsRecovered, r0.ContactsRecovered,
                r0.TasksRecovered, r0.JournalsRecovered, r0.NotesRecovered));
            Assert.Equal(7, r0.RecoveredItems.Count);
            Assert.DoesNotContain(r0.RecoveredItems, i => i.Subject == "Re-sent report");

            Assert.False(results[1].Success);
            Assert.Single(results[1].ErrorMessages);
            Assert.Empty(results[1].RecoveredItems);

            var r2 = results[2];
            Assert.True(r2.Success);
            Assert.Equal((2, 1, 1), (r2.ItemsProcessed, r2.ItemsSucceeded, r2.ItemsSkippedDuplicates));
            Assert.Equal("Other mail", Assert.Single(r2.RecoveredItems).Subject);

            // AutoSaveToDisk is false here, so the output folder must not even be created.
            Assert.False(Directory.Exists(Output));
            Assert.Equal("Repair & Recovery Completed.", progress.Reports.Last().StatusMessage);
        }

        [Fact]
        public async Task ProcessAsync_WithACancelledTokenStartsNoFile()
        {
            // An already-cancelled token gives an empty list instead of an exception, and a null
            // progress is accepted.
            var results = await _service.ProcessAsync(new[] { Sample("a.pst") }, ViewModelOptions(), null, new CancellationToken(true));

            Assert.Empty(results);
        }

        [Fact]
        public async Task ProcessAsync_WithAutoSaveWritesTheItemsAndTheReport()
        {
            // Besides the sample, one Inbox mail carries two attachments both named same.txt with
            // different one-byte contents, to test name collisions.
            var file = Sample("auto.pst", extra: (pst, inbox) => pst.AddMessage(inbox, SamplePst.Mail("Two files", "<two@example.com>"),
                new Props().Str(0x3707, "same.txt").Bin(0x3701, new byte[] { 1 }), new Props().Str(0x3707, "same.txt").Bin(0x3701, new byte[] { 2 })));
            var results = await _service.ProcessAsync(new[] { file }, ViewModelOptions(autoSave: true), null);

            // Auto-save writes under the output folder into a folder named after the file without
            // its extension plus _Recovered, here auto_Recovered, then follows the PST's own
            // folder path.
            string folder = Path.Combine(Output, "auto_Recovered"), inbox = Path.Combine(folder, SamplePst.Root, "Inbox");
            // The 7 sample items plus the new mail, which has its own Message-ID and so is not a
            // duplicate.
            Assert.Equal(8, results[0].ItemsSucceeded);
            // Inbox holds the sample email and the new one; the orphan is saved in its own folder.
            Assert.Equal(2, Directory.GetFiles(inbox, "*.eml").Length);
            // Attachments go into a folder named after the subject plus a suffix, and the second
            // same.txt is saved as same (2).txt.
            string attachments = Assert.Single(Directory.GetDirectories(inbox, "Two files_*"));
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(attachments, "same.txt")));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(attachments, "same (2).txt")));
            Assert.Contains("Total Items Analyzed:     8", File.ReadAllText(Path.Combine(folder, "Forensic_Repair_Report.txt")));
        }

        [Fact]
        public async Task SaveRepairedItems_WritesEachItemInItsFormatAfterTheReaderIsClosed()
        {
            // Processed in memory first; saving afterwards relies on the items' content,
            // attachment streams included, still being readable after ProcessAsync has returned.
            var items = (await _service.ProcessAsync(new[] { Sample("save.pst", unicode: false) }, ViewModelOptions(), null))[0].RecoveredItems;
            string tree = Path.Combine(_dir, "tree"), flat = Path.Combine(_dir, "flat");

            // The return value counts items saved: all 7 in both layouts.
            Assert.Equal(7, _service.SaveRepairedItems(items, tree, preserveFolderStructure: true));
            Assert.Equal(7, _service.SaveRepairedItems(items, flat, preserveFolderStructure: false));

            // Reads the single file matching the pattern in a folder under the tree, failing if
            // there are none or several.
            string Read(string folder, string pattern) => File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(tree, folder), pattern)));
            string eml = Read(Path.Combine(SamplePst.Root, "Inbox"), "*.eml");
            Assert.Contains("From: Alice Sender <alice@example.com>", eml);
            Assert.Contains("To: Bob Reader <bob@example.com>, Carol <carol@example.com>", eml);
            Assert.Contains("Message-ID: <report-1@example.com>", eml);
            Assert.Contains("Subject: Quarterly report", eml);
            Assert.Contains(SamplePst.Html, eml);
            var attachmentFolder = Assert.Single(Directory.GetDirectories(Path.Combine(tree, SamplePst.Root, "Inbox")));
            Assert.Equal(SamplePst.SmallAttachment, File.ReadAllBytes(Path.Combine(attachmentFolder, "notes.txt")));
            Assert.Equal(SamplePst.LargeAttachment, File.ReadAllBytes(Path.Combine(attachmentFolder, "scan.bin")));

            string ics = Read(Path.Combine(SamplePst.Root, "Calendar"), "*.ics");
            Assert.Contains("BEGIN:VEVENT", ics);
            Assert.Contains("DTSTART:20240305T140000Z", ics);
            Assert.Contains("LOCATION:Room 4", ics);
            string vcf = Read(Path.Combine(SamplePst.Root, "Contacts"), "*.vcf");
            Assert.Contains("FN:Erin Example", vcf);
            Assert.Contains("EMAIL;TYPE=PREF,INTERNET:erin@example.com", vcf);
            string todo = Read(Path.Combine(SamplePst.Root, "Tasks"), "*.ics");
            Assert.Contains("BEGIN:VTODO", todo);
            Assert.Contains("STATUS:IN-PROCESS", todo);
            Assert.Contains("PERCENT-COMPLETE:50", todo);
            string journal = Read(Path.Combine(SamplePst.Root, "Journal"), "*.jrn");
            Assert.Contains("Activity Type:  Phone call", journal);
            Assert.Equal(journal, Read(Path.Combine(SamplePst.Root, "Journal"), "*.txt"));
            Assert.Contains("X-NOTE-COLOR:Green", Read(Path.Combine(SamplePst.Root, "Notes"), "*.vnt"));
            Assert.Contains("Buy milk", Read(Path.Combine(SamplePst.Root, "Notes"), "*.txt"));
            Assert.Contains("X-PST-Status: Salvaged_Orphan_Recovery", Read("[Recovered Orphaned Items]", "*.eml"));
            Assert.Contains("Total Items Analyzed:     7", File.ReadAllText(Path.Combine(tree, "Forensic_Repair_Report.txt")));

            // Flat layout: all attachments share one _Attachments folder and the files sit in one
            // directory: 2 .eml (email and orphan), 2 .ics (event and task), and 3 .txt (journal
            // copy, note text and the repair report).
            Assert.EndsWith("_Attachments", Assert.Single(Directory.GetDirectories(flat)));
            Assert.Equal((2, 2, 1, 1, 1, 3), (Directory.GetFiles(flat, "*.eml").Length, Directory.GetFiles(flat, "*.ics").Length,
                Directory.GetFiles(flat, "*.vcf").Length, Directory.GetFiles(flat, "*.jrn").Length,
                Directory.GetFiles(flat, "*.vnt").Length, Directory.GetFiles(flat, "*.txt").Length));

            // A whitespace output path saves nothing and returns 0 instead of throwing.
            Assert.Equal(0, _service.SaveRepairedItems(items, " ", true));
        }
    }
}
