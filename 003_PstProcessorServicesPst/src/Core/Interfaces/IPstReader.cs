using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Models;

namespace PstProcessor.Core.Interfaces
{
    /// <summary>
    /// Reads the items of one PST file; OpenAsync must succeed before EnumerateItems is called.
    /// </summary>
    public interface IPstReader : IDisposable
    {
        PstEncodingType Encoding { get; }

        Task OpenAsync(string filePath, CancellationToken ct = default);

        IEnumerable<PstItem> EnumerateItems(CancellationToken ct = default);

        bool TryValidateIntegrity(string filePath, out string diagnosticMessage);
    }

    public interface IPstReaderFactory
    {
        IPstReader CreateFor(string filePath);
    }
}
