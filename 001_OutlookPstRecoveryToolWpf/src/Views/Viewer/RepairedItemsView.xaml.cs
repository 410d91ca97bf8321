/*
 * Viewer control that takes focus away from ViewerSearchBox in three cases: a click elsewhere in
 * the top bar, a click outside the search area, or Escape inside the box. Each case clears
 * keyboard focus and also the focused element of the enclosing focus scope, so logical focus does
 * not return to the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OutlookPstRecoveryTool.Wpf.Views.Viewer
{
    public partial class RepairedItemsView : UserControl
    {
        public RepairedItemsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The IsMouseOver check keeps focus when the press lands on the search box itself.
        /// </summary>
        private void TopBar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewerSearchBox != null && ViewerSearchBox.IsKeyboardFocused && !ViewerSearchBox.IsMouseOver)
            {
                Keyboard.ClearFocus();
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            }
        }

        private void SearchAreaOutside_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (ViewerSearchBox != null && ViewerSearchBox.IsKeyboardFocused)
            {
                Keyboard.ClearFocus();
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
            }
        }

        /// <summary>
        /// Escape is marked handled so it does not reach other key handlers after focus has been
        /// cleared.
        /// </summary>
        private void ViewerSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Keyboard.ClearFocus();
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), null);
                e.Handled = true;
            }
        }
    }
}
