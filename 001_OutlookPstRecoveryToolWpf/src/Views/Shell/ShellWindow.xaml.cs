/*
 * Code-behind for the main window, which takes MainWorkspaceViewModel as its DataContext. It gives
 * the view model actions that open the About, guide and license dialogs as modal windows owned by
 * this one. It keeps the log list scrolled to its newest line and maps Ctrl+F to the search box
 * for the current navigation section. It clears focus from search boxes on Escape or outside
 * clicks and passes dropped file paths to the view model. Closing asks for confirmation, cancels
 * any running operation once confirmed, and the Closed handler runs session cleanup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OutlookPstRecoveryTool.Wpf.ViewModels;
using PstProcessor.Core.Interfaces;
using OutlookPstRecoveryTool.Wpf.Infrastructure;
using OutlookPstRecoveryTool.Wpf.Views.Common;
using OutlookPstRecoveryTool.Wpf.Theming;

namespace OutlookPstRecoveryTool.Wpf.Views.Shell
{
    public partial class ShellWindow : Window
    {
        private readonly MainWorkspaceViewModel _viewModel;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Once this is true, Window_Closing returns at once, so the user is asked to confirm only
        /// once.
        /// </summary>
        private bool _exitConfirmed = false;

        public ShellWindow(MainWorkspaceViewModel viewModel, ILicenseService licenseService)
        {
            InitializeComponent();
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _licenseService = licenseService;
            DataContext = _viewModel;

            // DWMWA_USE_IMMERSIVE_DARK_MODE only takes effect once the HWND exists,
            // so apply it after the window is initialised rather than in the constructor.
            SourceInitialized += (_, _) =>
                ThemeManager.ApplyImmersiveDarkMode(
                    this, ThemeManager.Current == AppTheme.Dark);

            // The view model invokes these delegates. Each one blocks on ShowDialog until its
            // dialog closes, and Owner keeps the dialog centred on and above this window.
            _viewModel.ShowAboutDialogAction = () =>
            {
                var dialog = new AboutDialog();
                dialog.Owner = this;
                dialog.ShowDialog();
            };
            _viewModel.ShowGuideDialogAction = () =>
            {
                var dialog = new UserGuideDialog();
                dialog.Owner = this;
                dialog.ShowDialog();
            };

            _viewModel.ShowActivateLicenseAction = () =>
            {
                var dialog = new ActivateLicenseDialog(_licenseService);
                dialog.Owner = this;
                dialog.ShowDialog();
            };

            // Any change to the log collection queues a scroll. Background priority defers it
            // until after layout, so the newly added line already exists in the ListBox when
            // ScrollIntoView runs.
            _viewModel.LogLines.CollectionChanged += (_, _) =>
            {
                // Auto-scroll the log to the latest line
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    // Every exception from the deferred scroll is swallowed, so a failed
                    // auto-scroll never surfaces to the user.
                    try
                    {
                        if (LogListBox != null && LogListBox.Items.Count > 0)
                        {
                            var lastItem = LogListBox.Items[LogListBox.Items.Count - 1];
                            LogListBox.ScrollIntoView(lastItem);
                        }
                    }
                    catch { /* control not yet ready */ }
                }));
            };

            Closing += Window_Closing;
        }

        /// <summary>
        /// Handled in the preview phase so Ctrl+F is caught before the focused control sees it.
        /// Only the Control bit is tested, so Ctrl+Shift+F also matches.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                FocusSearchBox();
                e.Handled = true;
            }
        }

        /// <summary>
        /// In the Queue section it uses the named SearchTextBox. In the Viewer section it searches
        /// the visual tree for ViewerSearchBox, because that box is not a field of this window. In
        /// any other section nothing happens.
        /// </summary>
        private void FocusSearchBox()
        {
            if (_viewModel.CurrentNavSection == NavSection.Queue)
            {
                SearchTextBox?.Focus();
                SearchTextBox?.SelectAll();
            }
            else if (_viewModel.CurrentNavSection == NavSection.Viewer)
            {
                var viewerSearchBox = FindVisualChild<TextBox>(this, "ViewerSearchBox");
                if (viewerSearchBox != null)
                {
                    viewerSearchBox.Focus();
                    viewerSearchBox.SelectAll();
                }
            }
        }

        /// <summary>
        /// Escape drops keyboard focus but keeps the typed text; marking the event handled stops
        /// Escape from reaching other handlers.
        /// </summary>
        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        private void SearchAreaOutside_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Keyboard.ClearFocus();
        }

        /// <summary>
        /// A press anywhere in the toolbar outside a TextBox takes focus away from a focused
        /// SearchTextBox. Presses inside any TextBox leave focus alone.
        /// </summary>
        private void QueueToolbar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject dep)
            {
                // The search starts at the parent, so the clicked element itself is never tested;
                // the search relies on the click landing on an inner part of the TextBox template.
                var textBox = FindVisualParent<TextBox>(dep);
                if (textBox == null && SearchTextBox != null && SearchTextBox.IsKeyboardFocused)
                {
                    Keyboard.ClearFocus();
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the parent of child and returns the first ancestor of type
        /// T, or null on reaching the root.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);
            while (parentObject != null && !(parentObject is T))
            {
                parentObject = VisualTreeHelper.GetParent(parentObject);
            }
            return parentObject as T;
        }

        /// <summary>
        /// Depth-first, pre-order search. A null or empty childName matches the first T found. A T
        /// whose name differs is not returned, but its descendants are still searched.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent, string? childName) where T : FrameworkElement
        {
            if (parent == null) return null;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T element)
                {
                    if (string.IsNullOrEmpty(childName) || element.Name == childName)
                        return element;
                }

                var result = FindVisualChild<T>(child, childName);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// If the button has a context menu, the menu opens anchored to the button. Otherwise the
        /// click falls back to the view model's browse command.
        /// </summary>
        private void EmptyStateAdd_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
            else
            {
                _viewModel.BrowseFilesCommand.Execute(null);
            }
        }

        /// <summary>
        /// Only file drops show the copy cursor. Other data shows None and is left unhandled.
        /// </summary>
        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Every dropped path is passed to the view model unchanged; this handler does no filtering
        /// by extension.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    _viewModel.AddFilesFromPaths(files);
                }
            }
        }

        /// <summary>
        /// The wording and icon of the prompt depend on IsProgressActive, so the user is warned
        /// when closing will cancel work that is running.
        /// </summary>
        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_exitConfirmed) return;

            // If an operation is running, warn the user
            string message = _viewModel.IsProgressActive
                ? "An operation is currently in progress. Exiting now will cancel it.\n\nDo you want to exit Outlook PST Recovery Tool?"
                : "Are you sure you want to exit Outlook PST Recovery Tool?";

            var result = ModernMessageBox.ShowConfirmation(
                this,
                message,
                "Exit Outlook PST Recovery Tool",
                "Exit Application",
                "Stay Here",
                _viewModel.IsProgressActive ? MessageBoxImage.Warning : MessageBoxImage.Question);

            // Any answer other than Yes, including closing the message box, cancels the close.
            if (result != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // Set before cancelling the operation, so a later Closing for this window does not
            // prompt again.
            _exitConfirmed = true;

            // Defensively trigger active background process cancellation
            if (_viewModel.IsProgressActive)
            {
                // The cancel command is only invoked here; the window goes on closing without
                // waiting for the operation to stop.
                _viewModel.CancelRepairCommand.Execute(null);
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Ensure complete and strict cleanup when the main window is torn down
            SessionCleanup.CleanAllTempAndLogs();
        }
    }
}
