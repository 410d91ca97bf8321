/*
 * Reads Unicode PST files through a PstEngine: OpenAsync opens the engine, EnumerateItems streams
 * items from it and logs failed items instead of stopping, and Dispose releases it.
 * TryValidateIntegrity uses its own engine instance and does not need OpenAsync to have run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Exceptions;
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;
using PstProcessor.Services.Pst.Ndb;

namespace PstProcessor.Services.Pst
{
    public class UnicodePstReader : IPstReader, IDisposable
    {
        private string _filePath;
        private PstEngine _engine;
        private readonly ILoggingService _logger;

        public PstEncodingType Encoding => PstEncodingType.Unicode;

        public UnicodePstReader(ILoggingService logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Completes synchronously; any failure to open is rethrown as PstCorruptedException
        /// carrying the original message.
        /// </summary>
        public Task OpenAsync(string filePath, CancellationToken ct = default)
        {
            _filePath = filePath;
            try
            {
                _engine = PstEngine.OpenUnicode(filePath);
            }
            catch (Exception ex)
            {
                throw new PstCorruptedException(filePath, isHeaderValid: false, ex.Message);
            }
            return Task.CompletedTask;
        }

        public IEnumerable<PstItem> EnumerateItems(CancellationToken ct = default)
        {
            // Because this is an iterator, the check and the engine call run on the first
            // MoveNext, not when the method is called.
            if (_engine == null) throw new InvalidOperationException("OpenAsync must succeed before EnumerateItems is called.");

            // Error containment: a single corrupted node is logged and skipped rather than aborting the whole extraction.
            foreach (PstItem item in _engine.EnumerateAllItems(onItemError: (context, ex) =>
            {
                // Each skipped item is recorded twice, once as a warning in the general log and
                // once as a forensic entry for this file.
                _logger?.LogGeneral(LogSeverity.Warning, nameof(UnicodePstReader), $"Item read warning [{context}]: {ex.Message}");
                _logger?.LogForensic("ItemReadSkipped", _filePath, string.Empty, "Skipped", $"{context}: {ex.Message}");
            }))
            {
                // Cancellation ends the sequence quietly at the next item, without throwing
                // OperationCanceledException.
                if (ct.IsCancellationRequested) break;
                yield return item;
            }
        }

        public bool TryValidateIntegrity(string filePath, out string diagnosticMessage)
        {
            try
            {
                // A separate engine is opened and disposed here, so validation leaves any engine
                // opened by OpenAsync untouched.
                using (PstEngine engine = PstEngine.OpenUnicode(filePath))
                {
                    // An invalid CRC is a strong indicator of a damaged PST header.
                    if (!engine.Database.Header.IsCrcValid)
                    {
                        diagnosticMessage = "Header partial CRC mismatch - file header may be damaged.";
                        return false;
                    }
                }
                diagnosticMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while opening or checking counts as failed validation, with its
                // message as the diagnostic.
                diagnosticMessage = ex.Message;
                return false;
            }
        }

        public void Dispose()
        {
            _engine?.Dispose();
        }
    }
}
