/*
 * Switches the application between light and dark color dictionaries and keeps native window title
 * bars matching. Apply swaps the theme dictionary in the application's merged resources and sets
 * dark title bars through DwmSetWindowAttribute on every open window. It then records Current and
 * raises ThemeChanged. FollowTheme hooks a single window so it also follows later changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace OutlookPstRecoveryTool.Wpf.Theming
{
    public static class ThemeManager
    {
        private const string LightThemeUri = "Themes/Colors.Light.xaml";
        private const string DarkThemeUri = "Themes/Colors.Dark.xaml";

        [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        public static AppTheme Current { get; private set; }
        public static event EventHandler<AppTheme> ThemeChanged;

        public static void Initialize()
        {
            Apply(AppTheme.Light);
        }

        public static void Toggle()
        {
            // Any theme other than Dark toggles to Dark.
            Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);
        }

        public static void Apply(AppTheme theme)
        {
            var app = Application.Current;
            if (app != null)
            {
                string uri = theme == AppTheme.Dark ? DarkThemeUri : LightThemeUri;
                var newDict = new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) };
                var merged = app.Resources.MergedDictionaries;
                // The current theme dictionary is found by file-name suffix, and only the first
                // match is replaced.
                var existingTheme = merged.FirstOrDefault(d => d.Source != null && 
                    (d.Source.OriginalString.EndsWith("Colors.Light.xaml", StringComparison.OrdinalIgnoreCase) || 
                     d.Source.OriginalString.EndsWith("Colors.Dark.xaml", StringComparison.OrdinalIgnoreCase)));

                if (existingTheme != null)
                {
                    int idx = merged.IndexOf(existingTheme);
                    // Replacing at the same index keeps the dictionary's precedence relative to
                    // the other merged dictionaries.
                    merged[idx] = newDict;
                }
                else
                {
                    // Inserted first so that dictionaries merged later, which take precedence in
                    // lookups, can override theme keys.
                    merged.Insert(0, newDict);
                }

                // Apply native Windows 11 immersive dark mode to title bar of all open windows
                try
                {
                    // Errors while walking the windows are swallowed, so a title-bar failure does
                    // not propagate after the resources have already been swapped.
                    foreach (Window window in app.Windows)
                    {
                        ApplyImmersiveDarkMode(window, theme == AppTheme.Dark);
                    }
                }
                catch { }
            }

            // Current and the event are updated even when no application exists.
            Current = theme;
            ThemeChanged?.Invoke(null, theme);
        }

        /// <summary>
        /// Keeps a dialog's title bar in step with the theme: applied once its handle exists, again
        /// on Loaded, and on every theme change until the dialog closes (the static event would
        /// otherwise keep the closed dialog alive).
        /// </summary>
        public static void FollowTheme(Window window)
        {
            window.SourceInitialized += (_, _) => ApplyImmersiveDarkMode(window, Current == AppTheme.Dark);
            window.Loaded += (_, _) => ApplyImmersiveDarkMode(window, Current == AppTheme.Dark);

            // The handler is kept in a local so the Closed lambda can unsubscribe the same
            // delegate instance.
            EventHandler<AppTheme> onThemeChanged = (_, theme) => ApplyImmersiveDarkMode(window, theme == AppTheme.Dark);
            ThemeChanged += onThemeChanged;
            window.Closed += (_, _) => ThemeChanged -= onThemeChanged;
        }

        public static void ApplyImmersiveDarkMode(Window window, bool isDark)
        {
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                // Before SourceInitialized a window has no handle, so nothing is applied here;
                // FollowTheme's SourceInitialized hook covers that case later.
                if (hwnd == IntPtr.Zero) return;

                int darkMode = isDark ? 1 : 0;
                // Try modern attribute first (DWMWA_USE_IMMERSIVE_DARK_MODE = 20)
                int result = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));
                // A nonzero HRESULT means the attribute was rejected, so the older attribute
                // number is tried, and its result is ignored.
                if (result != 0)
                {
                    // Fallback to Windows 10 20H1 attribute (DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19)
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref darkMode, sizeof(int));
                }
            }
            catch { }
        }
    }
}
