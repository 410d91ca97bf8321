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

            // Dark mode follows the theme from SourceInitialized, once the window handle exists,
            // until the dialog closes.
            ThemeManager.FollowTheme(this);
            Loaded += (_, _) => CloseBtn.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
