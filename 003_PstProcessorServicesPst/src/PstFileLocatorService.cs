/*
 * Finds PST files from explicit paths, from one folder, from one drive or from every ready
 * non-optical drive, and turns each hit into a PstFileInfo through BuildInfo. The folder and drive
 * methods run ScanFolder on the thread pool; ScanFolder pulls paths lazily from
 * SafeEnumerateFiles, which walks directories with an explicit stack and skips any it cannot read.
 * Progress reports carry a running file count, and FromAllDrivesAsync passes an offset and a drive
 * index into ScanFolder so that count keeps growing across drives. Cancellation stops a scan and
 * returns what was found so far instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;

namespace PstProcessor.Services.Pst
{
    /// <summary>
    /// Discovers .pst files through any of the three supported methods:
    ///   1. Manual selection  (we accept whatever paths the caller hands us)
    ///   2. Folder scan       (optionally recursive)
    ///   3. Entire drive scan (every ready, non-optical drive on the machine)
    ///
    /// All three converge on a single <see cref="BuildInfo"/> routine so downstream
    /// code sees consistent metadata regardless of the discovery method.
    /// </summary>
    public class PstFileLocatorService : IPstFileLocator
    {
        private readonly PstHeaderDetector _headerDetector;
        private readonly IPstReaderFactory _readerFactory;

        public PstFileLocatorService(PstHeaderDetector headerDetector, IPstReaderFactory readerFactory)
        {
            _headerDetector = headerDetector;
            _readerFactory = readerFactory;
        }

        public IList<PstFileInfo> FromPaths(IEnumerable<string> filePaths)
        {
            // Blank paths and paths that do not exist are dropped silently; each remaining path
            // goes through BuildInfo.
            return filePaths
                .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Select(p => BuildInfo(p, "Manual"))
                .ToList();
        }

        public Task<IList<PstFileInfo>> FromFolderAsync(string folderPath, bool recursive, IProgress<PstScanProgress> progress = null, CancellationToken ct = default)
        {
            // The trailing 0, 0, 1 make progress report a single-drive scan with no files found
            // before it.
            return Task.Run(() => ScanFolder(folderPath, recursive, "Folder", progress, ct, 0, 0, 1));
        }

        public Task<IList<PstFileInfo>> FromDriveAsync(string driveRootPath, IProgress<PstScanProgress> progress = null, CancellationToken ct = default)
        {
            return Task.Run(
                () => ScanFolder(driveRootPath, recursive: true, $"Drive:{driveRootPath}", progress, ct, 0, 0, 1));
        }

        public async Task<IList<PstFileInfo>> FromAllDrivesAsync(IProgress<PstScanProgress> progress = null, CancellationToken ct = default)
        {
            var all = new List<PstFileInfo>();
            // The drive list is taken once at the start, so drives that become ready later are not
            // scanned.
            IList<DriveInfo> drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType != DriveType.CDRom) // skip optical drives to avoid spinning them up needlessly
                .ToList();

            for (int i = 0; i < drives.Count; i++)
            {
                if (ct.IsCancellationRequested) break;
                DriveInfo drive = drives[i];
                // Drives are scanned one at a time; all.Count is the number of files found on
                // earlier drives, so with 3 files from the first drive, the second drive's reports
                // start counting at 3.
                IList<PstFileInfo> driveResults = await Task.Run(
                    () => ScanFolder(drive.RootDirectory.FullName, recursive: true, $"Drive:{drive.RootDirectory.FullName}", progress, ct, all.Count, i, drives.Count))
                    .ConfigureAwait(false);
                all.AddRange(driveResults);
                if (ct.IsCancellationRequested) break;
                // After each drive a final report marks it complete, even if its last directory
                // reports were throttled away.
                progress?.Report(new PstScanProgress
                {
                    CurrentPath = drive.RootDirectory.FullName,
                    FilesFound = all.Count,
                    DrivesCompleted = i + 1,
                    TotalDrives = drives.Count
                });
            }
            return all;
        }

        private IList<PstFileInfo> ScanFolder(string folderPath, bool recursive, string source, IProgress<PstScanProgress> progress, CancellationToken ct, int filesFoundOffset, int drivesCompleted, int totalDrives)
        {
            var results = new List<PstFileInfo>();
            if (!Directory.Exists(folderPath)) return results;

            var reportTimer = Stopwatch.StartNew();
            // Starting at -100 makes the first directory report go out at once: at 0 ms the
            // difference is 100, which is not below the 100 ms threshold.
            long lastDirectoryReportMs = -100;

            // Directory reports are throttled to at most one per 100 ms; the per-file reports
            // below are not throttled.
            Action<string> directoryProgress = directory =>
            {
                if (reportTimer.ElapsedMilliseconds - lastDirectoryReportMs < 100)
                {
                    return;
                }
                lastDirectoryReportMs = reportTimer.ElapsedMilliseconds;
                progress?.Report(new PstScanProgress
                {
                    CurrentPath = directory,
                    FilesFound = filesFoundOffset + results.Count,
                    DrivesCompleted = drivesCompleted,
                    TotalDrives = totalDrives
                });
            };

            var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            // Manual enumeration so we can skip system folders the user can't access
            // and avoid a hard failure on the first "Access denied" we hit.
            foreach (string file in SafeEnumerateFiles(folderPath, "*.pst", searchOption, ct, directoryProgress))
            {
                if (ct.IsCancellationRequested) break;
                results.Add(BuildInfo(file, source));
                progress?.Report(new PstScanProgress
                {
                    CurrentPath = file,
                    FilesFound = filesFoundOffset + results.Count,
                    DrivesCompleted = drivesCompleted,
                    TotalDrives = totalDrives
                });
            }
            return results;
        }

        private PstFileInfo BuildInfo(string path, string source)
        {
            // The file metadata is read outside the try below, so errors from it reach the caller
            // rather than setting IsCorruptedOrInaccessible.
            var fi = new FileInfo(path);
            var info = new PstFileInfo
            {
                FullPath = fi.FullName,
                FileName = fi.Name,
                SizeInBytes = fi.Length,
                LastModifiedUtc = fi.LastWriteTimeUtc,
                DiscoverySource = source,
            };

            try
            {
                // The header is read here and read again inside CreateFor; a failure here leaves
                // Encoding at its default and jumps to the catch.
                info.Encoding = _headerDetector.DetectEncoding(path);
                IPstReader reader = _readerFactory.CreateFor(path);
                // Any failure to create the reader or to validate the file marks the file as
                // corrupted or inaccessible.
                info.IsCorruptedOrInaccessible = !reader.TryValidateIntegrity(path, out _);
            }
            catch (Exception)
            {
                info.IsCorruptedOrInaccessible = true;
            }

            return info;
        }

        /// <summary>
        /// Yields files lazily, so the caller's cancellation check and progress reports run while
        /// the walk is in progress; subdirectories are pushed onto a stack and popped last in first
        /// out, which gives a depth-first order.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string root, string pattern, SearchOption option, CancellationToken ct, Action<string> directoryProgress)
        {
            var pending = new Stack<string>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                if (ct.IsCancellationRequested) yield break;
                string dir = pending.Pop();
                directoryProgress?.Invoke(dir);

                IEnumerable<string> files = Enumerable.Empty<string>();
                try
                {
                    // Access-denied and I/O errors on a directory leave files empty, so the walk
                    // carries on with the rest of the tree.
                    files = Directory.EnumerateFiles(dir, pattern, SearchOption.TopDirectoryOnly);
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }

                foreach (string f in files)
                {
                    yield return f;
                }

                // For a top-level-only scan nothing is pushed, so the loop ends after the root
                // directory.
                if (option == SearchOption.AllDirectories)
                {
                    IEnumerable<string> subdirs = Enumerable.Empty<string>();
                    try
                    {
                        subdirs = Directory.EnumerateDirectories(dir);
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                    foreach (string s in subdirs)
                        pending.Push(s);
                }
            }
        }
    }
}
