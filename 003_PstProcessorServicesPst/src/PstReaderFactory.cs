/*
 * Chooses a reader class from the layout reported by PstHeaderDetector and passes the optional
 * logger on to it.
 */
using PstProcessor.Core.Interfaces;
using PstProcessor.Core.Models;

namespace PstProcessor.Services.Pst
{
    /// <summary>
    /// Picks the right concrete reader implementation based on the detected
    /// sub-format version of the PST file.
    /// </summary>
    public class PstReaderFactory : IPstReaderFactory
    {
        private readonly PstHeaderDetector _headerDetector;
        private readonly ILoggingService _logger;

        public PstReaderFactory(PstHeaderDetector headerDetector, ILoggingService logger = null)
        {
            _headerDetector = headerDetector;
            _logger = logger;
        }

        public IPstReader CreateFor(string filePath)
        {
            PstEncodingType encoding = _headerDetector.DetectEncoding(filePath);
            // Any result other than Unicode gets the ANSI reader; errors from DetectEncoding, such
            // as a bad signature, reach the caller unchanged.
            return encoding != PstEncodingType.Unicode
                ? new AnsiPstReader(_logger)
                : new UnicodePstReader(_logger);
        }
    }
}
