/*
 * Shows the product name and version of the running assembly in a themed window whose close button
 * takes focus once it has loaded.
 */
using System;
using System.Reflection;
using System.Windows;
using OutlookPstRecoveryTool.Wpf.Theming;

namespace OutlookPstRecoveryTool.Wpf.Views.Common
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            // Product name and version come from the program's own assembly.
            var assembly = Assembly.GetExecutingAssembly();
            TxtProduct.Text = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            TxtVersion.Text = "Version " + assembly.GetName().Version?.ToString(3);

            ThemeManager.FollowTheme(this);
            Loaded += (_, _) => CloseBtn.Focus();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
