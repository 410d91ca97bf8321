/*
 * Notes viewer control whose scroll-area handler marks every bring-into-view request as handled,
 * so it is not acted on further up.
 */
using System.Windows;
using System.Windows.Controls;

namespace OutlookPstRecoveryTool.Wpf.Views.Viewer
{
    public partial class NotesView : UserControl
    {
        public NotesView()
        {
            InitializeComponent();
        }

        private void NotesScrollViewer_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }
    }
}
