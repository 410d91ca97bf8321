/*
 * Checks PstFileLocatorService on files in a temporary folder: explicit paths are filtered to
 * existing files, and folder searches go into subfolders only when asked, never list non-.pst
 * files, and flag unreadable .pst files instead of dropping them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OutlookPstRecoveryTool.Services.Logging;
using PstProcessor.Core.Models;
using PstProcessor.Services.Pst;
using Xunit;

namespace OutlookPstRecoveryTool.Tests
{
    public class FileLocatorTests : TempFolderTest
    {
        private readonly PstFileLocatorService _locator;

        public FileLocatorTests()
        {
            var detector = new PstHeaderDetector();
            // One detector instance serves both the locator and the reader factory.
            _locator = new PstFileLocatorService(detector, new PstReaderFactory(detector, new NLogLoggingService()));
        }

        [Fact]
        public void FromPaths_KeepsOnlyExistingFiles()
        {
            string good = Path.Combine(_dir, "good.pst");
            SamplePst.Write(good, unicode: false);

            // Empty, whitespace-only and missing paths are dropped without an exception; only the
            // real file remains.
            var info = Assert.Single(_locator.FromPaths(new[] { good, "", "   ", Path.Combine(_dir, "missing.pst") }));

            // Explicit paths are tagged Manual, and the ANSI sample is detected as such and not
            // flagged.
            Assert.Equal(("good.pst", "Manual", PstEncodingType.Ansi, false), (info.FileName, info.DiscoverySource, info.Encoding, info.IsCorruptedOrInaccessible));
            Assert.Equal(new FileInfo(good).Length, info.SizeInBytes);
        }

        [Fact]
        public async Task FromFolderAsync_SearchesSubfoldersOnlyWhenRecursiveAndMarksBadFiles()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            SamplePst.Write(Path.Combine(_dir, "top.pst"));
            SamplePst.Write(Path.Combine(_dir, "sub", "deep.pst"));
            // Text content under a .pst name: still listed, but flagged corrupted or inaccessible.
            File.WriteAllText(Path.Combine(_dir, "sub", "bad.pst"), "not an Outlook data file");
            // Not a .pst file, so no search returns it.
            File.WriteAllText(Path.Combine(_dir, "readme.txt"), "ignored");
            var progress = new ListProgress<PstScanProgress>();

            var top = await _locator.FromFolderAsync(_dir, recursive: false);
            var all = await _locator.FromFolderAsync(_dir, recursive: true, progress);

            Assert.Equal("top.pst", Assert.Single(top).FileName);
            Assert.Equal(new[] { "bad.pst", "deep.pst", "top.pst" }, all.Select(f => f.FileName).OrderBy(n => n));
            Assert.Equal(new[] { "bad.pst" }, all.Where(f => f.IsCorruptedOrInaccessible).Select(f => f.FileName));
            Assert.All(all, f => Assert.Equal("Folder", f.DiscoverySource));
            // FilesFound counts the flagged file too, peaking at 3.
            Assert.Equal(3, progress.Reports.Max(p => p.FilesFound));
            Assert.Contains(progress.Reports, p => p.CurrentPath == Path.Combine(_dir, "sub", "deep.pst"));
        }
    }
}
