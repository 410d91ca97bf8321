using System;
using System.Windows;
using OutlookPstRecoveryTool.Wpf.Theming;

namespace OutlookPstRecoveryTool.Wpf.Views.Common
{
    public partial class UserGuideDialog : Window
    {
        public UserGuideDialog()
        {
            InitializeComponent();

            // Dark mode is applied at SourceInitialized, once the window handle exists, and again
            // on Loaded.
            SourceInitialized += (_, _) => ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
            
            Loaded += (_, _) =>
            {
                ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
                CloseBtn.Focus();
            };

            EventHandler<AppTheme> onThemeChanged = (_, theme) => ThemeManager.ApplyImmersiveDarkMode(this, theme == AppTheme.Dark);
            ThemeManager.ThemeChanged += onThemeChanged;
            // Unsubscribing from the static theme event on close lets the closed dialog be freed.
            Closed += (_, _) => ThemeManager.ThemeChanged -= onThemeChanged;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
