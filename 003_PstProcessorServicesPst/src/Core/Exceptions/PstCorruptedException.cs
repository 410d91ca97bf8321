using System;

namespace PstProcessor.Core.Exceptions
{
    /// <summary>
    /// Raised when a PST cannot be opened; the message names the file and what was found wrong.
    /// </summary>
    public class PstCorruptedException : Exception
    {
        public PstCorruptedException(string filePath, bool isHeaderValid, string corruptionDetail)
            : base($"PST file '{filePath}' is corrupted ({(isHeaderValid ? "header valid" : "header damaged")}): {corruptionDetail}")
        {
        }
    }
}
