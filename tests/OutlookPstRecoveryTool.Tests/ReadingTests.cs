/*
 * Exercises the PST reader end to end on files built by PstFileWriter and SamplePst. Most tests
 * write a file into _dir, read it back through ReadAll as the program does, and check the items,
 * their folder paths and their type-specific details. Two tests pass heap and table byte images
 * straight to HeapOnNode and TableContext instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PstProcessor.Core.Models;
using PstProcessor.Services.Pst;
using PstProcessor.Services.Pst.Ltp;
using Xunit;

namespace OutlookPstRecoveryTool.Tests
{
    public class ReadingTests : TempFolderTest
    {

        /// <summary>
        /// ToList runs while the reader is open. The using declaration disposes the reader on
        /// return, so the returned items must already hold any data they need.
        /// </summary>
        private static async Task<List<PstItem>> ReadAll(string path)
        {
            // As the program calls it: factory, open, enumerate, then the reader is closed.
            using var reader = new PstReaderFactory(new PstHeaderDetector()).CreateFor(path);
            await reader.OpenAsync(path);
            return reader.EnumerateItems().ToList();
        }

        /// <summary>
        /// Copies the whole attachment stream so its bytes can be compared with the sample.
        /// </summary>
        private static byte[] Content(PstAttachment attachment)
        {
            using var stream = attachment.OpenContent();
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        /// <summary>
        /// Both layouts with crypt methods 0, 1 and 2, so every decoding path reads the same
        /// sample.
        /// </summary>
        [Theory]
        [InlineData(true, 0)]
        [InlineData(true, 1)]
        [InlineData(true, 2)]
        [InlineData(false, 0)]
        [InlineData(false, 1)]
        [InlineData(false, 2)]
        public async Task EnumerateItems_ReadsEveryKindWithDetailsAndAttachments(bool unicode, byte crypt)
        {
            string path = Path.Combine(_dir, "sample.pst");
            SamplePst.Write(path, unicode, crypt);

            var items = await ReadAll(path);

            // Six items in folders plus the orphan.
            Assert.Equal(7, items.Count);
            var mail = items.Single(i => i.Subject == "Quarterly report");
            Assert.Equal(PstItemType.Email, mail.ItemType);
            Assert.Equal(SamplePst.Root + "/Inbox", mail.FolderPath);
            // From joins the sender's name and address. To lists Carol with her address even
            // though the display-to string has only her name, so that address comes from the
            // recipient table, where type 1 rows are To and type 2 rows are Cc.
            Assert.Equal("Alice Sender <alice@example.com>", mail.From);
            Assert.Equal("alice@example.com", mail.SenderEmail);
            Assert.Equal(new[] { "Bob Reader <bob@example.com>", "Carol <carol@example.com>" }, mail.To);
            Assert.Equal(new[] { "Dan Copy" }, mail.Cc);
            Assert.Equal("Plain body line.\r\nSecond line.", mail.BodyPlainText);
            // The HTML body is stored in a 0x1F subnode.
            Assert.Equal(SamplePst.Html, mail.BodyHtml);
            Assert.Equal("<report-1@example.com>", mail.MessageId);
            Assert.Equal(SamplePst.Sent, mail.SentUtc);
            Assert.Equal(SamplePst.Sent.AddMinutes(2), mail.ReceivedUtc);
            // The stored importance 2 reads as High.
            Assert.Equal("High", mail.Importance);
            Assert.False(mail.IsOrphanRecovered);

            // The reader is closed by now: the attachment bytes must still be there.
            var attachments = mail.Attachments.OrderBy(a => a.FileName).ToList();
            Assert.Equal(new[] { "notes.txt", "scan.bin" }, attachments.Select(a => a.FileName));
            Assert.Equal(SamplePst.SmallAttachment, Content(attachments[0]));
            Assert.Equal("text/plain", attachments[0].ContentType);
            // 12,000 bytes is more than one data block holds, so this attachment is read through
            // an XBLOCK in a nested subnode.
            Assert.Equal(12000, attachments[1].SizeInBytes);
            Assert.Equal(SamplePst.LargeAttachment, Content(attachments[1]));

            var appointment = items.Single(i => i.ItemType == PstItemType.Calendar);
            Assert.Equal(SamplePst.Root + "/Calendar", appointment.FolderPath);
            Assert.Equal(SamplePst.Start, appointment.CalendarDetails.StartTimeUtc);
            // The duration is derived from the 90-minute gap between the start and end times, and
            // the stored 1 reads as Meeting.
            Assert.Equal(90, appointment.CalendarDetails.DurationMinutes);
            Assert.Equal("Room 4", appointment.CalendarDetails.Location);
            Assert.True(appointment.CalendarDetails.IsRecurring);
            Assert.Equal("Meeting", appointment.CalendarDetails.MeetingStatus);
            Assert.Equal(15, appointment.CalendarDetails.ReminderMinutesBefore);
            Assert.Equal("Alice Sender", appointment.CalendarDetails.Organizer);

            var contact = items.Single(i => i.ItemType == PstItemType.Contact).ContactDetails;
            Assert.Equal(("Erin Example", "Erin", "Example", "Example Corp", "Engineer"),
                (contact.DisplayName, contact.GivenName, contact.Surname, contact.CompanyName, contact.JobTitle));
            Assert.Equal(("+1 555 0100", "erin@example.com", "1 Main St", "Springfield", "IL"),
                (contact.MobilePhone, contact.Email1, contact.WorkStreet, contact.WorkCity, contact.WorkState));

            var task = items.Single(i => i.ItemType == PstItemType.Task).TaskDetails;
            Assert.Equal((SamplePst.Start, SamplePst.Start.AddDays(3)), (task.StartDateUtc.Value, task.DueDateUtc.Value));
            // The stored status 1 reads as In Progress, and 0.5 stays a fraction.
            Assert.Equal(("In Progress", 0.5, false, "Frank"), (task.Status, task.PercentComplete, task.IsComplete, task.Owner));

            var journal = items.Single(i => i.ItemType == PstItemType.Journal).JournalDetails;
            // The duration of 30 is derived from the two journal times.
            Assert.Equal(("Phone call", 30, "contract.docx", "Supplier Ltd"),
                (journal.ActivityType, journal.DurationMinutes.Value, journal.DocumentName, journal.Company));

            var note = items.Single(i => i.ItemType == PstItemType.Note);
            Assert.Equal("Buy milk\nand bread", note.BodyPlainText);
            // The stored colour 1 reads as Green.
            Assert.Equal(("Green", SamplePst.Sent), (note.NoteDetails.Color, note.NoteDetails.CreationTimeUtc.Value));

            var orphan = items.Single(i => i.Subject == "Lost message");
            // Its parent NID matches no folder, so it is expected under the fixed recovery path.
            Assert.True(orphan.IsOrphanRecovered);
            Assert.Equal("[Recovered Orphaned Items]", orphan.FolderPath);
        }

        [Fact]
        public async Task BrokenNodeBTreeRoot_StillYieldsItemsThroughTheRawPageScan()
        {
            string path = Path.Combine(_dir, "broken.pst");
            // Crypt method 1 with the Node BTree root offset beyond the end of the file, so the
            // item cannot be reached from the header's root.
            var pst = new PstFileWriter(unicode: true, cryptMethod: 1) { BreakNodeBTreeRoot = true };
            uint inbox = pst.AddFolder(PstFileWriter.RootFolderNid, "Inbox");
            pst.AddMessage(inbox, SamplePst.Mail("Still here", "<still@example.com>"));
            pst.Write(path);

            var item = Assert.Single(await ReadAll(path));
            Assert.Equal(("Still here", SamplePst.Root + "/Inbox"), (item.Subject, item.FolderPath));
        }

        [Fact]
        public async Task DataBlockThatStartsLikeAnXBlock_IsReadAsData()
        {
            string path = Path.Combine(_dir, "plain.pst");
            var pst = new PstFileWriter(unicode: true, cryptMethod: 0);
            // Heap header 12, BTH header 8, two records 16 and "Padded" 12: 209 more bytes put the page
            // map at 257, so the unencrypted block starts with the bytes 1, 1.
            pst.AddMessage(pst.AddFolder(PstFileWriter.RootFolderNid, "Inbox"), new Props().Str(0x0037, "Padded").Bin(0x0FFF, new byte[209]));
            pst.Write(path);

            Assert.Equal("Padded", Assert.Single(await ReadAll(path)).Subject);
        }

        [Fact]
        public void HeapItemOfAnOverflowBlockThatIsNotLoaded_IsNotFound()
        {
            // Two items: HID 1 << 5 holds {1} and HID 2 << 5 holds {2, 3}.
            var heap = new HeapOnNode(PstFileWriter.BuildHeap(new[] { new byte[] { 1 }, new byte[] { 2, 3 } }, 0xBC));

            Assert.Equal(new byte[] { 2, 3 }, heap.GetItem(2 << 5));
            // Block index 1 in the upper 16 bits names a second heap block that this one-block
            // heap lacks; the expected result is an empty array, not an exception.
            Assert.Empty(heap.GetItem(1 << 16 | 2 << 5));
        }

        [Fact]
        public void ServicesTableContext_KeysCellsByPropertyIdAndReadsOnlyThoseARowHas()
        {
            // Row 2 lacks the name, so its cell is zeroed and its bitmap bit is clear.
            var rows = new[] { new Props().Int(0x0C15, 1).Str(0x3001, "Bob Reader"), new Props().Int(0x0C15, 2) };

            var table = new OutlookPstRecoveryTool.Services.Pst.Ltp.TableContext(new HeapOnNode(PstFileWriter.BuildTableContext(rows)));

            Assert.Equal((1, "Bob Reader"), (table.Rows[0].GetInt32(0x0C15), table.Rows[0].GetString(0x3001)));
            // A column the row lacks reads as null rather than as its zeroed cell.
            Assert.Equal((2, null), (table.Rows[1].GetInt32(0x0C15), table.Rows[1].GetString(0x3001)));
        }
    }
}
