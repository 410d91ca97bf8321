using OutlookPstRecoveryTool.Services.Logging;

namespace OutlookPstRecoveryTool.Wpf.Infrastructure
{
    /// <summary>
    /// Clears what a session leaves behind: the logs (the program writes no temp files of its own).
    /// Called on exit and on crashes, possibly before the service container exists, so it creates
    /// its own logger and never throws.
    /// </summary>
    public static class SessionCleanup
    {
        public static void CleanAllTempAndLogs()
        {
            try
            {
                new NLogLoggingService().PurgeAllLogs();
            }
            catch
            {
            }
        }
    }
}
