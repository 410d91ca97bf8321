/*
 * Starts the WPF application in one of two ways. With a single telemetry trigger argument it opens
 * the matching page through SelnoToTelemetry and shuts down. Otherwise it hooks
 * SessionCleanup.CleanAllTempAndLogs to crash and exit events, builds a singleton-only dependency
 * container, starts theming and waits for stored-license validation. Only then does it resolve and
 * show ShellWindow. The static Services property is assigned once during startup and is null
 * before that point.
 */
using Microsoft.Extensions.DependencyInjection;
using PstProcessor.Core.Interfaces;
using PstProcessor.Services.Conversion;
using OutlookPstRecoveryTool.Services.Licensing;
using OutlookPstRecoveryTool.Services.Logging;
using PstProcessor.Services.Pst;
using OutlookPstRecoveryTool.Wpf.Infrastructure;
using OutlookPstRecoveryTool.Wpf.Theming;
using OutlookPstRecoveryTool.Wpf.ViewModels;
using OutlookPstRecoveryTool.Wpf.Views.Shell;
using System;

namespace OutlookPstRecoveryTool.Wpf
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Assigned in OnStartup before license validation and before the shell is resolved;
        /// anything reading it earlier gets null despite the null! annotation.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;

        /// <summary>
        /// Because of the await below, the shell window appears only after license validation has
        /// finished.
        /// </summary>
        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // Handle telemetry install/uninstall triggers from Setup
            if (e.Args.Length == 1 &&
                (string.Equals(e.Args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(e.Args[0], "--telemetry-uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                // The finally block makes sure Shutdown is requested even if opening the page
                // throws; the exception still propagates afterwards.
                try
                {
                    if (string.Equals(e.Args[0], "--telemetry-install", StringComparison.OrdinalIgnoreCase))
                    {
                        SelnoToTelemetry.OpenInstallPage();
                    }
                    else
                    {
                        SelnoToTelemetry.OpenUninstallPage();
                    }
                }
                finally
                {
                    Shutdown();
                }
                // Returning here means no cleanup handlers, no container, no theme setup and no
                // shell window exist for a telemetry run.
                return;
            }

            // If the application crashes due to a .NET exception
            AppDomain.CurrentDomain.UnhandledException += (_, _) => SessionCleanup.CleanAllTempAndLogs();

            // If a WPF UI thread exception occurs
            DispatcherUnhandledException += (_, _) => SessionCleanup.CleanAllTempAndLogs();

            // If an async background task fails without being awaited
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, _) => SessionCleanup.CleanAllTempAndLogs();

            // Normal application exit (e.g., Alt+F4 or File > Exit)
            AppDomain.CurrentDomain.ProcessExit += (_, _) => SessionCleanup.CleanAllTempAndLogs();

            // Every registration in ConfigureServices is a singleton, so each resolve returns one
            // shared instance for the whole session.
            var services = new ServiceCollection();
            ConfigureServices(services);
            Services = services.BuildServiceProvider();

            // Subscribe to system theme changes and apply the initial theme.
            ThemeManager.Initialize();

            // Validate the stored license before showing the shell
            var licenseService = Services.GetRequiredService<ILicenseService>();
            // CancellationToken.None means validation cannot be cancelled, and startup waits for
            // it however long it takes.
            await licenseService.ValidateStoredLicenseAsync(System.Threading.CancellationToken.None);

            // Resolving the window also builds MainWorkspaceViewModel and hands it the same
            // ILicenseService instance that was just validated.
            var shell = Services.GetRequiredService<ShellWindow>();
            shell.Show();
        }

        /// <summary>
        /// On a normal exit the cleanup can run several times: here, in the ProcessExit handler and
        /// in ShellWindow.Window_Closed.
        /// </summary>
        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // Normal application exit
            SessionCleanup.CleanAllTempAndLogs();
            base.OnExit(e);
        }

        private static void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<PstHeaderDetector>();
            services.AddSingleton<IPstReaderFactory, PstReaderFactory>();
            services.AddSingleton<IPstFileLocator, PstFileLocatorService>();
            services.AddSingleton<IPstDiagnosticService, PstDiagnosticService>();
            services.AddSingleton<IConversionService, ConversionService>();
            services.AddSingleton<ILoggingService, NLogLoggingService>();
            services.AddSingleton<ILicenseService, LicenseService>();
            services.AddSingleton<IDialogService, Wpf.Infrastructure.DialogService>();
            services.AddSingleton<MainWorkspaceViewModel>();
            services.AddSingleton<ShellWindow>();
        }
    }
}
