/*
 * Checks PstDiagnosticService reports on sample files written to a temporary folder: a clean
 * Unicode file, an ANSI file with an orphan, a file with one header byte flipped, and missing,
 * truncated or foreign files that cannot be recovered.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PstProcessor.Core.Models;
using PstProcessor.Services.Pst;
using Xunit;

namespace OutlookPstRecoveryTool.Tests
{
    public class DiagnosticServiceTests : TempFolderTest
    {
        /// <summary>
        /// The service needs only a header detector, with no reader factory or logger.
        /// </summary>
        private readonly PstDiagnosticService _service = new PstDiagnosticService(new PstHeaderDetector());

        [Fact]
        public async Task AnalyzeFile_ReportsAHealthyFile()
        {
            string path = Path.Combine(_dir, "healthy.pst");
            // Without the orphan the sample has 7 folders and 6 messages, one of each item type.
            SamplePst.Write(path, unicode: true, crypt: 1, orphan: false);

            var report = await _service.AnalyzeFileAsync(path);

            Assert.True(report.IsHeaderSignatureValid);
            Assert.True(report.IsHeaderCrcValid);
            Assert.Equal(23, report.Version);
            Assert.Equal(PstEncodingType.Unicode, report.Encoding);
            Assert.Equal("Compressible (Permutation Cipher)", report.EncryptionMethod);
            Assert.Equal((7, 6, 0), (report.HealthyFoldersCount, report.HealthyMessagesCount, report.OrphanedMessagesCount));
            Assert.Equal((1, 1, 1, 1, 1, 1), (report.HealthyEmailsCount, report.HealthyCalendarCount, report.HealthyContactsCount,
                report.HealthyTasksCount, report.HealthyJournalsCount, report.HealthyNotesCount));
            Assert.False(report.HasIntegrityIssues);
            Assert.Empty(report.IssuesFound);
            Assert.True(report.CanSalvageOrRecover);
        }

        [Fact]
        public async Task AnalyzeFile_FlagsOrphansAsIntegrityIssuesButABadHeaderCrcOnlyAsAnIssue()
        {
            string orphaned = Path.Combine(_dir, "orphan.pst"), badCrc = Path.Combine(_dir, "crc.pst");
            // Default sample options include the orphan, hence 1 orphaned message.
            SamplePst.Write(orphaned, unicode: false, crypt: 2);
            SamplePst.Write(badCrc, orphan: false);
            var bytes = File.ReadAllBytes(badCrc);
            // Flipping this one header byte keeps the signature check passing but makes the stored
            // CRC disagree with the calculated one.
            bytes[4] ^= 0xFF;
            File.WriteAllBytes(badCrc, bytes);

            var orphanReport = await _service.AnalyzeFileAsync(orphaned);
            Assert.True(orphanReport.HasIntegrityIssues);
            Assert.Equal(1, orphanReport.OrphanedMessagesCount);
            Assert.Contains(orphanReport.IssuesFound, i => i.Contains("1 orphaned messages"));
            Assert.Equal("High Encryption (Cyclic XOR)", orphanReport.EncryptionMethod);
            Assert.True(orphanReport.CanSalvageOrRecover);

            var crcReport = await _service.AnalyzeFileAsync(badCrc);
            Assert.False(crcReport.IsHeaderCrcValid);
            Assert.Contains(crcReport.IssuesFound, i => i.Contains("CRC mismatch"));
            // A bad header CRC is only listed in IssuesFound; it neither sets HasIntegrityIssues
            // nor blocks recovery.
            Assert.False(crcReport.HasIntegrityIssues);
            Assert.True(crcReport.CanSalvageOrRecover);
        }

        [Fact]
        public async Task AnalyzeFile_CannotRecoverAMissingTruncatedOrForeignFile()
        {
            string missing = Path.Combine(_dir, "missing.pst"), small = Path.Combine(_dir, "small.pst"), foreign = Path.Combine(_dir, "foreign.pst");
            // 100 zero bytes are too short for a header and report truncation; 4096 zero bytes are
            // long enough but fail the signature check.
            File.WriteAllBytes(small, new byte[100]);
            File.WriteAllBytes(foreign, new byte[4096]);

            // The missing path is never created, so it hits the does-not-exist case.
            foreach (var (path, issue) in new[] { (missing, "does not exist"), (small, "truncated"), (foreign, "Header signature check failed") })
            {
                var report = await _service.AnalyzeFileAsync(path);
                Assert.True(report.HasIntegrityIssues);
                Assert.Contains(report.IssuesFound, i => i.Contains(issue));
                Assert.False(report.CanSalvageOrRecover);
            }
        }
    }
}
