/*
 * Writes a general log by severity and category and a forensic log keyed by source file, its
 * SHA-256 and outcome; reads each back up to a cap and purges both.
 */
using System.Collections.Generic;
using PstProcessor.Core.Models;

namespace PstProcessor.Core.Interfaces
{
    public interface ILoggingService
    {
        void LogGeneral(LogSeverity severity, string category, string message);

        void LogForensic(string action, string sourceFilePath, string sourceFileSha256, string outcome, string message = null);

        IList<LogEntry> ReadGeneralLog(int maxEntries = 500);

        IList<LogEntry> ReadForensicLog(int maxEntries = 500);

        void PurgeAllLogs();
    }
}
