/*
 * Shows a themed modal message dialog as a replacement for the standard WPF message box, setting
 * its icon badge and visible buttons from the usual MessageBoxImage and MessageBoxButton values.
 * The static Show methods move calls onto the UI dispatcher, choose an owner window when none is
 * given (the active visible one, else the main window), centre the dialog and return Result after
 * ShowDialog. Button handlers set Result and DialogResult, and closing without a choice fills
 * Result with a default that suits the button set. The dialog follows theme changes for its dark
 * title bar only while it is open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using OutlookPstRecoveryTool.Wpf.Theming;

namespace OutlookPstRecoveryTool.Wpf.Views.Common
{
    public partial class ModernMessageBox : Window
    {
        /// <summary>
        /// None means no button has been chosen yet; the Closed handler replaces it with a default.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;
        /// <summary>
        /// Invoked only by the action button, just before the dialog closes with OK.
        /// </summary>
        public Action? ActionCallback { get; set; }

        public ModernMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            InitializeComponent();

            // A blank caption falls back to the product title; the in-window title text mirrors
            // the window title.
            Title = string.IsNullOrWhiteSpace(caption) ? "SelnoTo Outlook PST Recovery Tool" : caption;
            TxtTitle.Text = Title;
            TxtMessage.Text = message ?? string.Empty;

            // Configure Icon
            ConfigureIcon(icon);

            // Configure Buttons
            ConfigureButtons(buttons);

            // Focus & Immersive Dark Mode
            Loaded += (_, _) =>
            {
                ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
                
                // Focus goes to Yes first, then OK, then the action button, so in a dialog showing
                // both OK and an action button, OK gets the focus.
                if (BtnYes.Visibility == Visibility.Visible)
                    BtnYes.Focus();
                else if (BtnOk.Visibility == Visibility.Visible)
                    BtnOk.Focus();
                else if (BtnAction.Visibility == Visibility.Visible)
                    BtnAction.Focus();
            };

            // Runs once the native window exists and before it is shown, so the title bar matches
            // the theme from the first frame; Loaded applies it again.
            SourceInitialized += (_, _) => ThemeManager.ApplyImmersiveDarkMode(this, ThemeManager.Current == AppTheme.Dark);
            // The handler is kept in a local so that the Closed handler can detach this exact
            // delegate; left attached, the static event would keep the closed dialog reachable.
            EventHandler<AppTheme> onThemeChanged = (_, theme) => ThemeManager.ApplyImmersiveDarkMode(this, theme == AppTheme.Dark);
            ThemeManager.ThemeChanged += onThemeChanged;
            Closed += (_, _) =>
            {
                ThemeManager.ThemeChanged -= onThemeChanged;
                // Reached when the window is closed without a button, such as from the title bar:
                // OK gives OK, YesNo gives No, and OKCancel or YesNoCancel give Cancel.
                if (Result == MessageBoxResult.None)
                {
                    Result = buttons switch
                    {
                        MessageBoxButton.OK => MessageBoxResult.OK,
                        MessageBoxButton.YesNo => MessageBoxResult.No,
                        _ => MessageBoxResult.Cancel
                    };
                }
            };
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            // Allow pressing Ctrl+C to copy message text to clipboard (handy for diagnostic reports)
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                try
                {
                    // The copied text is the caption in brackets, a newline, then the message;
                    // Handled is set only if the copy succeeds.
                    Clipboard.SetText($"[{Title}]\n{TxtMessage.Text}");
                    e.Handled = true;
                }
                catch { }
            }
        }

        private void ConfigureIcon(MessageBoxImage icon)
        {
            // None hides the badge completely, so the message takes the space alone.
            if (icon == MessageBoxImage.None)
            {
                IconBadge.Visibility = Visibility.Collapsed;
                return;
            }

            IconBadge.Visibility = Visibility.Visible;

            // Brushes are set as resource references so they update live when the theme swaps;
            // each glyph comes from an application resource, with a literal used when the resource
            // is missing or not a string.
            switch (icon)
            {
                case MessageBoxImage.Warning:
                    IconBadge.SetResourceReference(Border.BackgroundProperty, "Brush.Warning.Soft");
                    IconGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Warning");
                    IconGlyph.Text = Application.Current?.TryFindResource("Icon.Warning") as string ?? "\uE7BA";
                    break;

                case MessageBoxImage.Error:
                    IconBadge.SetResourceReference(Border.BackgroundProperty, "Brush.Danger.Soft");
                    IconGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
                    IconGlyph.Text = Application.Current?.TryFindResource("Icon.Cancel") as string ?? "\uE711";
                    break;

                case MessageBoxImage.Question:
                    IconBadge.SetResourceReference(Border.BackgroundProperty, "Brush.Info.Soft");
                    IconGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Info");
                    IconGlyph.Text = Application.Current?.TryFindResource("Icon.Help") as string ?? "\uE897";
                    break;

                // Any value not matched above falls back to the information look.
                default:
                case MessageBoxImage.Information:
                    IconBadge.SetResourceReference(Border.BackgroundProperty, "Brush.Info.Soft");
                    IconGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Info");
                    IconGlyph.Text = Application.Current?.TryFindResource("Icon.Info") as string ?? "\uE946";
                    break;
            }
        }

        private void ConfigureButtons(MessageBoxButton buttons)
        {
            // Only the chosen buttons are made visible; each visible button except the last gets a
            // 10-unit right margin, which spaces them out.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    BtnOk.Visibility = Visibility.Visible;
                    // With OK alone, Esc clicks OK, so the result is OK.
                    BtnOk.IsCancel = true;
                    BtnOk.Margin = new Thickness(0);
                    break;

                case MessageBoxButton.OKCancel:
                    BtnOk.Visibility = Visibility.Visible;
                    BtnOk.Margin = new Thickness(0, 0, 10, 0);
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnCancel.Margin = new Thickness(0);
                    break;

                case MessageBoxButton.YesNo:
                    BtnYes.Visibility = Visibility.Visible;
                    BtnYes.Margin = new Thickness(0, 0, 10, 0);
                    BtnNo.Visibility = Visibility.Visible;
                    BtnNo.Margin = new Thickness(0);
                    // Esc clicks No, giving No.
                    BtnNo.IsCancel = true;
                    break;

                case MessageBoxButton.YesNoCancel:
                    BtnYes.Visibility = Visibility.Visible;
                    BtnYes.Margin = new Thickness(0, 0, 10, 0);
                    BtnNo.Visibility = Visibility.Visible;
                    BtnNo.Margin = new Thickness(0, 0, 10, 0);
                    BtnCancel.Visibility = Visibility.Visible;
                    BtnCancel.Margin = new Thickness(0);
                    break;
            }
        }

        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            // The callback runs before Result is set and before the window closes, so an exception
            // thrown from it leaves the dialog open.
            ActionCallback?.Invoke();
            Result = MessageBoxResult.OK;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Setting DialogResult on a window shown with ShowDialog closes it, so these handlers need
        /// no Close call.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.OK;
            DialogResult = true;
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            DialogResult = true;
        }

        /// <summary>
        /// A false DialogResult still closes the dialog; callers read Result, not the bool.
        /// </summary>
        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            DialogResult = false;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            DialogResult = false;
        }

        // --- Static Factory Methods mimicking MessageBox.Show ---

        public static MessageBoxResult Show(string messageBoxText,
                                           string caption = "SelnoTo Outlook PST Recovery Tool",
                                           MessageBoxButton button = MessageBoxButton.OK,
                                           MessageBoxImage icon = MessageBoxImage.Information)
        {
            // Calls from a worker thread are re-run synchronously on the UI dispatcher, and the
            // worker blocks until the dialog closes.
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke(() =>
                    Show(messageBoxText, caption, button, icon));
            }

            Window? owner = null;
            if (Application.Current != null)
            {
                // Prefers the active, visible, non-minimized window and falls back to MainWindow,
                // which may itself be null.
                owner = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w.IsVisible && w.WindowState != WindowState.Minimized)
                    ?? Application.Current.MainWindow;
            }

            return Show(owner, messageBoxText, caption, button, icon);
        }

        public static MessageBoxResult Show(Window? owner,
                                           string messageBoxText,
                                           string caption = "SelnoTo Outlook PST Recovery Tool",
                                           MessageBoxButton button = MessageBoxButton.OK,
                                           MessageBoxImage icon = MessageBoxImage.Information)
        {
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke(() =>
                    Show(owner, messageBoxText, caption, button, icon));
            }

            var dlg = new ModernMessageBox(messageBoxText, caption, button, icon);
            // The owner is used only when it is visible and not minimized; otherwise the dialog is
            // unowned and centred on the screen.
            if (owner != null && owner.IsVisible && owner.WindowState != WindowState.Minimized)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Blocks until one of the button handlers or a close sets the result.
            dlg.ShowDialog();
            return dlg.Result;
        }

        public static MessageBoxResult ShowWithAction(Window? owner,
                                                     string messageBoxText,
                                                     string caption,
                                                     string actionButtonText,
                                                     Action action,
                                                     MessageBoxImage icon = MessageBoxImage.Information)
        {
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke(() =>
                    ShowWithAction(owner, messageBoxText, caption, actionButtonText, action, icon));
            }

            // Here the fallback owner is searched for only when the caller passes null.
            if (owner == null && Application.Current != null)
            {
                owner = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w.IsVisible && w.WindowState != WindowState.Minimized)
                    ?? Application.Current.MainWindow;
            }

            // Built as an OK dialog; the action button is added only when both a label and an
            // action are given, otherwise it is a plain OK box.
            var dlg = new ModernMessageBox(messageBoxText, caption, MessageBoxButton.OK, icon);
            
            if (!string.IsNullOrWhiteSpace(actionButtonText) && action != null)
            {
                dlg.BtnAction.Content = actionButtonText;
                dlg.BtnAction.Visibility = Visibility.Visible;
                dlg.BtnAction.Margin = new Thickness(0, 0, 10, 0);
                dlg.ActionCallback = action;
            }

            if (owner != null && owner.IsVisible && owner.WindowState != WindowState.Minimized)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            dlg.ShowDialog();
            return dlg.Result;
        }

        public static MessageBoxResult ShowConfirmation(Window? owner,
                                                        string messageBoxText,
                                                        string caption,
                                                        string confirmButtonText,
                                                        string cancelButtonText,
                                                        MessageBoxImage icon = MessageBoxImage.Question)
        {
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                return Application.Current.Dispatcher.Invoke(() =>
                    ShowConfirmation(owner, messageBoxText, caption, confirmButtonText, cancelButtonText, icon));
            }

            if (owner == null && Application.Current != null)
            {
                owner = Application.Current.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w.IsVisible && w.WindowState != WindowState.Minimized)
                    ?? Application.Current.MainWindow;
            }

            // Uses the YesNo layout with relabelled buttons: confirm returns Yes, while cancel,
            // Esc or closing from the title bar all return No.
            var dlg = new ModernMessageBox(messageBoxText, caption, MessageBoxButton.YesNo, icon);
            // Blank labels fall back to "Confirm" and "Cancel".
            dlg.BtnYes.Content = string.IsNullOrWhiteSpace(confirmButtonText) ? "Confirm" : confirmButtonText;
            dlg.BtnNo.Content = string.IsNullOrWhiteSpace(cancelButtonText) ? "Cancel" : cancelButtonText;
            dlg.BtnNo.IsCancel = true;

            if (owner != null && owner.IsVisible && owner.WindowState != WindowState.Minimized)
            {
                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            dlg.ShowDialog();
            return dlg.Result;
        }
    }
}
