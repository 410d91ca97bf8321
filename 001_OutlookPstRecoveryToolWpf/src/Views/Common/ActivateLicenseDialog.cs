/*
 * Collects a license key, asks ILicenseService to activate it and shows the returned message;
 * success closes the dialog with a true result, while failure keeps it open for another try.
 */
using System;
using System.Threading;
using System.Windows;
using PstProcessor.Core.Interfaces;
using OutlookPstRecoveryTool.Wpf.Theming;

namespace OutlookPstRecoveryTool.Wpf.Views.Common
{
    public partial class ActivateLicenseDialog : Window
    {
        private readonly ILicenseService _licenseService;

        public ActivateLicenseDialog(ILicenseService licenseService)
        {
            InitializeComponent();
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));

            ThemeManager.FollowTheme(this);
            Loaded += (_, _) => TxtLicenseKey.Focus();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means a null or all-space entry counts as empty and never reaches the
            // service.
            string key = TxtLicenseKey.Text?.Trim() ?? string.Empty;
            if (key.Length == 0)
            {
                ModernMessageBox.Show(this, "Please enter your license key.", "License Key Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Passing CancellationToken.None means the activation runs to completion; exceptions
            // it throws are not caught in this handler.
            var (activated, message) = await _licenseService.ActivateAsync(key, CancellationToken.None);
            ModernMessageBox.Show(this, message, activated ? "License Activated" : "Activation Failed", MessageBoxButton.OK,
                activated ? MessageBoxImage.Information : MessageBoxImage.Error);
            if (activated)
            {
                // Setting DialogResult needs the window to have been opened with ShowDialog; WPF
                // throws otherwise.
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
