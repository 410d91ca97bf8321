using System;

namespace PstProcessor.Core.Models
{
    public enum LogSeverity
    {
        Information,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// A general entry uses Severity, Category and Message; a forensic entry adds the action,
    /// source file, its hash, the outcome and the user.
    /// </summary>
    public class LogEntry
    {
        public DateTime TimestampUtc { get; set; }
        public LogSeverity Severity { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string Action { get; set; }
        public string SourceFilePath { get; set; }
        public string SourceFileSha256 { get; set; }
        public string Outcome { get; set; }
        public string UserName { get; set; }
    }
}
