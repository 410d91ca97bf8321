using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Models;

namespace PstProcessor.Core.Interfaces
{
    public interface IConversionService
    {
        /// <summary>Returns one result per file that was started, in input order.</summary>
        Task<IList<ConversionResult>> ProcessAsync(IEnumerable<PstFileInfo> pstFiles, ConversionOptions options, IProgress<ConversionProgress> progress, CancellationToken ct = default);

        /// <summary>Writes the items under outputDirectory and returns how many were saved.</summary>
        int SaveRepairedItems(IEnumerable<PstItem> items, string outputDirectory, bool preserveFolderStructure);
    }
}
