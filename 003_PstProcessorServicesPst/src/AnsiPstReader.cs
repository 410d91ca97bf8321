/*
 * Opens a PST file through PstEngine in ANSI mode and streams its items lazily, logging each item
 * the engine skips. OpenAsync must succeed before EnumerateItems, and the engine it opens is held
 * until Dispose. TryValidateIntegrity opens and closes its own engine and never touches the held
 * one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;
using PstProcessor.Core.Exceptions;

namespace PstProcessor.Services.Pst
{
    /// <summary>
    /// ANSI PST reader that enumerates items through the PST engine.
    /// </summary>
    public class AnsiPstReader : IPstReader
    {
        private string _filePath = null!;
        private PstEngine? _engine;
        private readonly ILoggingService? _logger;

        public PstEncodingType Encoding => PstEncodingType.Ansi;

        public AnsiPstReader(ILoggingService? logger = null)
        {
            _logger = logger;
        }

        public Task OpenAsync(string filePath, CancellationToken ct = default)
        {
            _filePath = filePath;
            try
            {
                _engine = PstEngine.OpenAnsi(filePath);
            }
            catch (Exception ex)
            {
                // Any failure from the engine, whatever its type, is rethrown as
                // PstCorruptedException carrying the engine's message.
                throw new PstCorruptedException(filePath, isHeaderValid: true, corruptionDetail: ex.Message);
            }
            return Task.CompletedTask;
        }

        public IEnumerable<PstItem> EnumerateItems(CancellationToken ct = default)
        {
            // Because this method is an iterator, the check runs at the first MoveNext, not when
            // EnumerateItems is called.
            if (_engine == null) throw new InvalidOperationException("OpenAsync must succeed before EnumerateItems is called.");
            foreach (var item in _engine.EnumerateAllItems((context, ex) =>
            {
                // The engine calls this for each item it cannot read; the item is logged as
                // skipped and enumeration goes on.
                _logger?.LogGeneral(LogSeverity.Warning, "AnsiPstReader", $"Item read warning [{context}]: {ex.Message}");
                _logger?.LogForensic("ItemReadSkipped", _filePath, "", "Skipped", $"{context}: {ex.Message}");
            }))
            {
                // Cancellation ends the sequence quietly, without throwing
                // OperationCanceledException.
                if (ct.IsCancellationRequested) break;
                yield return item;
            }
        }

        public bool TryValidateIntegrity(string filePath, out string? diagnosticMessage)
        {
            try
            {
                using var engine = PstEngine.OpenAnsi(filePath);
                // A file that opens still fails validation when the header's partial CRC does not
                // match.
                if (!engine.Database.Header.IsCrcValid)
                {
                    diagnosticMessage = "Header partial CRC mismatch - file header may be damaged.";
                    return false;
                }
                diagnosticMessage = null;
                return true;
            }
            catch (Exception ex)
            {
                diagnosticMessage = ex.Message;
                return false;
            }
        }

        public void Dispose()
        {
            // Does nothing when no engine was opened.
            _engine?.Dispose();
        }
    }
}
