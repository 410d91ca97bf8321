/*
 * Checks that general and forensic log entries written through NLogLoggingService read back field
 * for field and are gone after a purge. The first purge clears entries left by earlier runs,
 * because Assert.Single needs exactly one entry of each kind.
 */
using System;
using System.Linq;
using OutlookPstRecoveryTool.Services.Logging;
using PstProcessor.Core.Models;
using Xunit;

namespace OutlookPstRecoveryTool.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void Entries_ReadBackAsWrittenUntilPurged()
        {
            var logger = new NLogLoggingService();
            logger.PurgeAllLogs();
            // Taken before writing, so the forensic timestamp can be bounded on both sides.
            var before = DateTime.UtcNow;

            logger.LogGeneral(LogSeverity.Warning, "Repair", "Header CRC mismatch on archive.pst");
            // The path and message hold quotes, a backslash and a newline. The expected message
            // shows the newline coming back as a space, while everything else survives as written.
            logger.LogForensic("Open", @"C:\Mail\archive ""old"".pst", "abc123", "Success", "Encoding: \"Unicode\" \\ line one\nline two");

            var general = Assert.Single(logger.ReadGeneralLog());
            Assert.Equal((LogSeverity.Warning, "Repair", "Header CRC mismatch on archive.pst"), (general.Severity, general.Category, general.Message));
            var forensic = Assert.Single(logger.ReadForensicLog());
            Assert.Equal(("Open", @"C:\Mail\archive ""old"".pst", "abc123", "Success"),
                (forensic.Action, forensic.SourceFilePath, forensic.SourceFileSha256, forensic.Outcome));
            Assert.Equal("Encoding: \"Unicode\" \\ line one line two", forensic.Message);
            Assert.Equal(DateTimeKind.Utc, forensic.TimestampUtc.Kind);
            Assert.InRange(forensic.TimestampUtc, before, DateTime.UtcNow);

            logger.PurgeAllLogs();
            Assert.Empty(logger.ReadGeneralLog());
            Assert.Empty(logger.ReadForensicLog());
        }
    }
}
