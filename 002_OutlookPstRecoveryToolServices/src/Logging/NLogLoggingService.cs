/*
 * Appends two kinds of daily log files (general entries as a fixed text layout, forensic entries
 * as one-line JSON records) and reads them back through parsers that mirror each format. File
 * names carry the UTC date as yyyyMMdd, so sorting names in reverse puts the newest day first. One
 * static lock covers writes, reads and purging for every instance in the process. Failures while
 * creating the folder, writing, reading or deleting are swallowed, so callers never see an
 * exception from these methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;

namespace OutlookPstRecoveryTool.Services.Logging
{
    /// <summary>
    /// <see cref="ILoggingService"/> implementation that writes append-only plain-text logs: one file
    /// per UTC day for general/operational entries, plus a separate daily forensic log for file
    /// provenance (source path, SHA-256 hash, action, outcome, user).
    ///
    /// Logs are kept under the per-user local application data folder (created if missing), which
    /// is writable even when the install directory is not.
    /// </summary>
    public class NLogLoggingService : ILoggingService
    {
        /// <summary>
        /// Static, so separate instances still take turns; it does not coordinate with other
        /// processes writing to the same folder.
        /// </summary>
        private static readonly object WriteLock = new object();

        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelnoTo", "OutlookPstRecoveryTool", "logs");

        public NLogLoggingService()
        {
            // A failure here is ignored; later appends then fail inside their own catch blocks and
            // the entries are lost.
            try { Directory.CreateDirectory(LogDirectory); } catch { }
        }

        public void LogGeneral(LogSeverity severity, string category, string message)
        {
            var entry = new LogEntry
            {
                TimestampUtc = DateTime.UtcNow,
                Severity = severity,
                Category = category ?? "General",
                Message = message ?? string.Empty
            };

            string filePath = Path.Combine(
                LogDirectory,
                $"general-{DateTime.UtcNow:yyyyMMdd}.log"
            );

            // Formatting happens before taking the lock, so the lock is held only for the file
            // append.
            string line = FormatGeneral(entry);
            lock (WriteLock) {
                try {
                    // AppendAllText opens, creates if needed, appends and closes on each call; the
                    // trailing newline is what the readers split on.
                    File.AppendAllText(filePath, line + Environment.NewLine);
                } catch {
                    // A logging failure must never take down the operation being logged.
                }
            }
        }

        /// <summary>
        /// Null arguments are replaced with defaults ("Process", "Completed", empty strings), and
        /// the current Windows user name is recorded with every entry.
        /// </summary>
        public void LogForensic(string action, string sourceFilePath, string sourceFileSha256, string outcome, string message = null)
        {
            var entry = new LogEntry
            {
                TimestampUtc = DateTime.UtcNow,
                Severity = LogSeverity.Information,
                Action = action ?? "Process",
                SourceFilePath = sourceFilePath ?? string.Empty,
                SourceFileSha256 = sourceFileSha256 ?? string.Empty,
                Outcome = outcome ?? "Completed",
                Message = message ?? string.Empty,
                UserName = Environment.UserName
            };

            string filePath = Path.Combine(
                LogDirectory,
                $"forensic-{DateTime.UtcNow:yyyyMMdd}.log"
            );

            string line = FormatForensicJson(entry);
            lock (WriteLock) {
                try {
                    File.AppendAllText(filePath, line + Environment.NewLine);
                } catch {
                }
            }
        }

        /// <summary>
        /// Returns at most maxEntries of the newest entries in oldest-first order. For example,
        /// with maxEntries 500, today's 200 lines and yesterday's 400, it takes all 200 from today
        /// plus the last 300 from yesterday. A zero or negative maxEntries returns an empty list.
        /// </summary>
        public IList<LogEntry> ReadGeneralLog(int maxEntries = 500)
        {
            var results = new List<LogEntry>();

            if (!Directory.Exists(LogDirectory)) {
                return results;
            }

            lock (WriteLock) {
                // Because of the yyyyMMdd names, a descending sort is newest day first. Only the
                // five most recent files are ever read, however large maxEntries is.
                foreach (var file in Directory.GetFiles(LogDirectory, "general-*.log").OrderByDescending(f => f).Take(5).ToList()) {
                    if (!File.Exists(file)) {
                        continue;
                    }
                    try {
                        var lines = File.ReadAllLines(file);
                        // Parse backwards (newest first) up to maxEntries
                        for (int i = lines.Length - 1; i >= 0 && results.Count < maxEntries; i--) {
                            // Only blank lines yield null; lines in an unknown format still come
                            // back as entries that carry the current time.
                            var entry = ParseGeneralLine(lines[i]);
                            if (entry != null) {
                                results.Add(entry);
                            }
                        }
                    } catch {
                    }

                    // Once the quota is filled, older files are not opened.
                    if (results.Count >= maxEntries) {
                        break;
                    }
                }
            }

            // Entries were collected newest first across all files, so one reverse gives
            // chronological order.
            results.Reverse(); // return oldest first
            return results;
        }

        public IList<LogEntry> ReadForensicLog(int maxEntries = 500)
        {
            var results = new List<LogEntry>();

            if (!Directory.Exists(LogDirectory)) {
                return results;
            }

            lock (WriteLock) {
                // Same file selection and newest-first walk as the general log, applied to the
                // forensic files.
                foreach (var file in Directory.GetFiles(LogDirectory, "forensic-*.log").OrderByDescending(f => f).Take(5).ToList()) {
                    if (!File.Exists(file)) {
                        continue;
                    }
                    try {
                        var lines = File.ReadAllLines(file);
                        // Parse backwards (newest first) up to maxEntries
                        for (int i = lines.Length - 1; i >= 0 && results.Count < maxEntries; i--) {
                            var entry = ParseForensicJson(lines[i]);
                            if (entry != null) {
                                results.Add(entry);
                            }
                        }
                    } catch {
                    }

                    if (results.Count >= maxEntries) {
                        break;
                    }
                }
            }

            results.Reverse(); // return oldest first
            return results;
        }

        private static string FormatGeneral(LogEntry e)
        {
            // This layout must match the regex in ParseGeneralLine; changing one requires changing
            // the other. Line breaks in the message are folded as in the forensic log, so each
            // entry stays on one line.
            return $"{e.TimestampUtc:yyyy-MM-dd HH:mm:ss} UTC [{e.Severity}] ({e.Category}) {e.Message.Replace("\r", "").Replace("\n", " ")}";
        }

        /// <summary>
        /// Severity is not written; ParseForensicJson always restores it as Information. The "O"
        /// round-trip format keeps the UTC marker for parsing.
        /// </summary>
        private static string FormatForensicJson(LogEntry e)
        {
            // Hand-rolled JSON for a flat record - escapes backslashes/quotes in fields so a value
            // containing them can't break the one-record-per-line structure.
            return "{"
                + $"\"timestampUtc\":\"{e.TimestampUtc:O}\","
                + $"\"action\":\"{EscapeJson(e.Action)}\","
                + $"\"sourceFilePath\":\"{EscapeJson(e.SourceFilePath)}\","
                + $"\"sourceFileSha256\":\"{EscapeJson(e.SourceFileSha256)}\","
                + $"\"outcome\":\"{EscapeJson(e.Outcome)}\","
                + $"\"message\":\"{EscapeJson(e.Message)}\","
                + $"\"user\":\"{EscapeJson(e.UserName)}\""
                + "}";
        }

        /// <summary>
        /// Backslashes must be doubled before quotes are escaped; otherwise the backslash added for
        /// a quote would be doubled as well. For example, a"b becomes a\"b. CR is dropped and LF
        /// becomes a space, so each record stays on one line.
        /// </summary>
        private static string EscapeJson(string s) =>
            (s ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "")
                .Replace("\n", " ");


        private static LogEntry ParseGeneralLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) {
                return null;
            }
            // Groups are the timestamp, the severity word, the category up to the first ')', and
            // the rest as the message. A category that contains ')' or is empty makes the match
            // fail and sends the line to the fallback.
            var match = Regex.Match(line, @"^(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) UTC \[(\w+)\] \(([^)]+)\) (.*)$");
            if (match.Success) {
                // Failed parses leave the defaults, DateTime.MinValue and the zero severity value.
                // The timestamp is parsed with the current culture and has no UTC kind.
                DateTime.TryParse(match.Groups[1].Value, out var ts);
                Enum.TryParse<LogSeverity>(match.Groups[2].Value, out var sev);
                return new LogEntry {
                    TimestampUtc = ts,
                    Severity = sev,
                    Category = match.Groups[3].Value,
                    Message = match.Groups[4].Value
                };
            }
            // Fallback for lines that don't match the expected format
            return new LogEntry { Message = line, TimestampUtc = DateTime.UtcNow };
        }

        /// <summary>
        /// Each field is extracted on its own, so a missing field becomes an empty string rather
        /// than failing the whole record. A missing or unparsable timestamp is replaced with the
        /// current UTC time.
        /// </summary>
        private static LogEntry ParseForensicJson(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) {
                return null;
            }
            try {
                string action = ExtractJsonProp(line, "action");
                string path = ExtractJsonProp(line, "sourceFilePath");
                string hash = ExtractJsonProp(line, "sourceFileSha256");
                string outcome = ExtractJsonProp(line, "outcome");
                string msg = ExtractJsonProp(line, "message");
                string user = ExtractJsonProp(line, "user");
                // RoundtripKind keeps the written UTC value as UTC instead of moving it to local time.
                DateTime.TryParse(ExtractJsonProp(line, "timestampUtc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ts);
                return new LogEntry {
                    TimestampUtc = ts != default ? ts : DateTime.UtcNow,
                    Severity = LogSeverity.Information,
                    Action = action,
                    SourceFilePath = path,
                    SourceFileSha256 = hash,
                    Outcome = outcome,
                    Message = msg,
                    UserName = user
                };
            }
            catch {
                // Reached only if a regex or parse call throws; the raw line is kept as the
                // message.
                return new LogEntry { Message = line, TimestampUtc = DateTime.UtcNow };
            }
        }


        /// <summary>
        /// Deletes both general and forensic files. Each delete has its own catch, so one file that
        /// cannot be deleted does not stop the others.
        /// </summary>
        public void PurgeAllLogs()
        {
            lock (WriteLock) {
                try {
                    if (Directory.Exists(LogDirectory)) {
                        foreach (var file in Directory.GetFiles(LogDirectory, "*.log")) {
                            try { File.Delete(file); } catch { }
                        }
                    }
                }
                catch { }
            }
        }

        private static string ExtractJsonProp(string json, string propName)
        {
            // Handles the standard format produced by FormatForensicJson, including its escapes
            var match = Regex.Match(json, $@"""{propName}""\s*:\s*""((?:[^""\\]|\\.)*)""");
            // The match accepts any character after a backslash, so escaped quotes do not end the
            // value early. The replace then drops each escaping backslash. For example, C:\\dir\"x
            // becomes C:\dir"x.
            return match.Success ? Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1") : string.Empty;
        }
    }
}
