/*
 * Turns explicit paths, one folder (optionally with subfolders), one drive or every drive into
 * PstFileInfo lists; the searches run asynchronously, report PstScanProgress when given a progress
 * sink and stop on the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Models;

namespace PstProcessor.Core.Interfaces
{
    public interface IPstFileLocator
    {
        IList<PstFileInfo> FromPaths(IEnumerable<string> filePaths);

        Task<IList<PstFileInfo>> FromFolderAsync(string folderPath, bool recursive, IProgress<PstScanProgress> progress = null, CancellationToken ct = default);

        Task<IList<PstFileInfo>> FromDriveAsync(string driveRootPath, IProgress<PstScanProgress> progress = null, CancellationToken ct = default);

        Task<IList<PstFileInfo>> FromAllDrivesAsync(IProgress<PstScanProgress> progress = null, CancellationToken ct = default);
    }
}
