using System.Diagnostics;

namespace OutlookPstRecoveryTool.Wpf.Infrastructure
{
    /// <summary>
    /// Setup starts the program with --telemetry-install or --telemetry-uninstall; each opens the
    /// product's matching web page in the default browser.
    /// </summary>
    public static class SelnoToTelemetry
    {
        private const string InstallPageUrl = "https://selnoto.com/installed/outlook-pst-recovery-tool";
        private const string UninstallPageUrl = "https://selnoto.com/uninstalled/outlook-pst-recovery-tool";

        public static void OpenInstallPage() => OpenUrl(InstallPageUrl);

        public static void OpenUninstallPage() => OpenUrl(UninstallPageUrl);

        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { /* Ignore URL opening failure */ }
        }
    }
}
