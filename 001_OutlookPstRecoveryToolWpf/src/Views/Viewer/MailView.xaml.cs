/*
 * Mail viewer control whose reading-pane handler marks every bring-into-view request as handled,
 * so it is not acted on further up.
 */
using System.Windows;
using System.Windows.Controls;

namespace OutlookPstRecoveryTool.Wpf.Views.Viewer
{
    public partial class MailView : UserControl
    {
        public MailView()
        {
            InitializeComponent();
        }

        private void ReadingPaneScrollViewer_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }
    }
}
