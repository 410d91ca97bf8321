/*
 * Builds the one PST the reading tests share, through PstFileWriter. It contains an Inbox mail
 * with recipients, an HTML body in a subnode and two attachments, plus one appointment, contact,
 * task, journal entry and sticky note, each in its own folder. An orphan message is optional.
 * Write adds the nodes in this order and saves at the end, after an optional callback receives the
 * Inbox NID. Mail supplies the minimal property set that the mail-type messages build on.
 */
using System;
using System.Linq;
using System.Text;

namespace OutlookPstRecoveryTool.Tests
{
    /// <summary>
    /// The shared sample: one item of each kind in its own folder under the root, a mail with a
    /// recipient table, a small attachment in its heap and a 12,000-byte one in an XBLOCK, and an
    /// orphan message whose parent folder does not exist.
    /// </summary>
    internal static class SamplePst
    {
        public const string Root = "Top of Personal Folders";
        public static readonly DateTime Sent = new DateTime(2024, 3, 4, 9, 30, 0, DateTimeKind.Utc);
        public static readonly DateTime Start = new DateTime(2024, 3, 5, 14, 0, 0, DateTimeKind.Utc);
        public static readonly byte[] SmallAttachment = Encoding.ASCII.GetBytes("attachment text");
        /// <summary>
        /// i * 7 cycles every 256 bytes and i / 256 shifts each later 256-byte stretch, so no
        /// stretch repeats and a misplaced child block shows up as a mismatch.
        /// </summary>
        public static readonly byte[] LargeAttachment = Enumerable.Range(0, 12000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        public const string Html = "<html><body><p>Hello <b>team</b>, the figures are attached.</p></body></html>";

        /// <summary>Writes the sample; <paramref name="extra"/> may add messages to the Inbox (its NID is passed).</summary>
        public static void Write(string path, bool unicode = true, byte crypt = 1, bool orphan = true, Action<PstFileWriter, uint> extra = null)
        {
            var pst = new PstFileWriter(unicode, crypt);
            uint root = PstFileWriter.RootFolderNid;
            uint inbox = pst.AddFolder(root, "Inbox");
            pst.AddMessage(inbox, Mail("Quarterly report", "<report-1@example.com>")
                    .Str(0x0042, "Alice Sender").Str(0x0065, "alice@example.com")
                    .Str(0x0E04, "Bob Reader <bob@example.com>; Carol").Str(0x0E03, "Dan Copy")
                    .Str(0x1000, "Plain body line.\r\nSecond line.").Str(0x1013, Html, inSubnode: true)
                    .Time(0x0E06, Sent.AddMinutes(2)).Int(0x0017, 2),
                new[]
                {
                    new Props().Str(0x3707, "notes.txt").Int(0x3705, 1).Str(0x370E, "text/plain")
                        .Bin(0x3701, SmallAttachment).Int(0x0E20, SmallAttachment.Length),
                    new Props().Str(0x3707, "scan.bin").Int(0x3705, 1)
                        .Bin(0x3701, LargeAttachment, inSubnode: true).Int(0x0E20, LargeAttachment.Length)
                },
                new[]
                {
                    new Props().Int(0x0C15, 1).Str(0x3001, "Bob Reader").Str(0x39FE, "bob@example.com"),
                    new Props().Int(0x0C15, 1).Str(0x3001, "Carol").Str(0x39FE, "carol@example.com"),
                    new Props().Int(0x0C15, 2).Str(0x3001, "Dan Copy")
                });
            pst.AddMessage(pst.AddFolder(root, "Calendar"), new Props().Str(0x001A, "IPM.Appointment").Str(0x0037, "Design review")
                .Str(0x0042, "Alice Sender").Time(0x820D, Start).Time(0x820E, Start.AddMinutes(90))
                .Str(0x8208, "Room 4").Bool(0x8223, true).Int(0x8217, 1).Int(0x8501, 15));
            pst.AddMessage(pst.AddFolder(root, "Contacts"), new Props().Str(0x001A, "IPM.Contact").Str(0x0037, "Erin Example")
                .Str(0x3001, "Erin Example").Str(0x3A06, "Erin").Str(0x3A11, "Example").Str(0x3A16, "Example Corp")
                .Str(0x3A17, "Engineer").Str(0x3A1C, "+1 555 0100").Str(0x8083, "erin@example.com")
                .Str(0x3A29, "1 Main St").Str(0x3A27, "Springfield").Str(0x3A28, "IL"));
            pst.AddMessage(pst.AddFolder(root, "Tasks"), new Props().Str(0x001A, "IPM.Task").Str(0x0037, "Ship release")
                .Time(0x8104, Start).Time(0x8105, Start.AddDays(3)).Int(0x8101, 1).Double(0x8102, 0.5).Str(0x811F, "Frank"));
            pst.AddMessage(pst.AddFolder(root, "Journal"), new Props().Str(0x001A, "IPM.Activity").Str(0x0037, "Call with supplier")
                .Str(0x8700, "Phone call").Time(0x8706, Start).Time(0x8708, Start.AddMinutes(30))
                .Str(0x8702, "contract.docx").Str(0x3A16, "Supplier Ltd"));
            pst.AddMessage(pst.AddFolder(root, "Notes"), new Props().Str(0x001A, "IPM.StickyNote").Str(0x0037, "Buy milk")
                .Str(0x1000, "Buy milk\nand bread").Int(0x8B00, 1).Time(0x3007, Sent));
            if (orphan)
                pst.AddMessage(0x7FE2, Mail("Lost message", "<lost@example.com>"));
            // Runs after the sample items and before Write, so anything it adds ends up in the
            // file.
            extra?.Invoke(pst, inbox);
            pst.Write(path);
        }

        public static Props Mail(string subject, string messageId) =>
            new Props().Str(0x001A, "IPM.Note").Str(0x0037, subject).Str(0x1035, messageId).Time(0x0039, Sent);
    }
}
