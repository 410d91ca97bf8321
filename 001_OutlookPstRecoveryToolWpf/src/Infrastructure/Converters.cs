/*
 * Value converters for XAML bindings. Two turn a loose truthiness test into Visibility, and one of
 * them can be inverted by its parameter. Two map a PstWorkStatus to a themed brush looked up by
 * resource key in the application resources, falling back to a fixed brush when the key or the
 * application is missing. The status converters are one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using OutlookPstRecoveryTool.Wpf.Models;

namespace OutlookPstRecoveryTool.Wpf.Infrastructure
{
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool boolVal;
            // Truthiness: a bool is used as is, an int counts only when positive (0 and -1 give
            // Collapsed), and any other value counts when it is non-null and not a blank string,
            // so "  " and null are both false.
            if (value is bool b)
                boolVal = b;
            else if (value is int i)
                boolVal = i > 0;
            else
                boolVal = value != null && !(value is string s && string.IsNullOrWhiteSpace(s)) ;

            // A parameter of "Invert" or "Inverse", in any casing, flips the result, so true then
            // gives Collapsed.
            if (parameter is string p && (p.Equals("Invert", StringComparison.OrdinalIgnoreCase) || p.Equals("Inverse", StringComparison.OrdinalIgnoreCase)))
            {
                boolVal = !boolVal;
            }

            return boolVal ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only Visible maps back to true; Hidden and Collapsed both give false.
            return value is Visibility v && v == Visibility.Visible;
        }
    }

    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool boolVal;
            if (value is bool b)
                boolVal = b;
            else if (value is int i)
                boolVal = i > 0;
            else
                boolVal = value != null && !(value is string s && string.IsNullOrWhiteSpace(s));

            // Uses the same truthiness rules as BoolToVisibilityConverter but always inverts and
            // ignores the parameter: 0 gives Visible and 5 gives Collapsed.
            return !boolVal ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Hidden and Collapsed map back to true, and Visible maps back to false.
            return value is Visibility v && v != Visibility.Visible;
        }
    }

    public class StatusToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PstWorkStatus status)
            {
                if (Application.Current != null)
                {
                    // Healthy and Repaired share the success brush, Corrupted uses the waiting
                    // brush, and Queued or any unlisted status falls to the queued brush.
                    string key = status switch
                    {
                        PstWorkStatus.Healthy => "Brush.Status.Success.Bg",
                        PstWorkStatus.Repaired => "Brush.Status.Success.Bg",
                        PstWorkStatus.Corrupted => "Brush.Status.Waiting.Bg",
                        PstWorkStatus.Failed => "Brush.Status.Failed.Bg",
                        PstWorkStatus.Processing => "Brush.Status.Processing.Bg",
                        _ => "Brush.Status.Queued.Bg"
                    };
                    // TryFindResource returns null for a missing key, which fails the pattern and
                    // falls through to Transparent.
                    if (Application.Current.TryFindResource(key) is Brush brush)
                    {
                        return brush;
                    }
                }
            }
            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // UnsetValue tells the binding engine that no value is produced for source updates.
            return DependencyProperty.UnsetValue;
        }
    }

    public class StatusToForegroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PstWorkStatus status)
            {
                if (Application.Current != null)
                {
                    string key = status switch
                    {
                        PstWorkStatus.Healthy => "Brush.Status.Success.Fg",
                        PstWorkStatus.Repaired => "Brush.Status.Success.Fg",
                        PstWorkStatus.Corrupted => "Brush.Status.Waiting.Fg",
                        PstWorkStatus.Failed => "Brush.Status.Failed.Fg",
                        PstWorkStatus.Processing => "Brush.Status.Processing.Fg",
                        _ => "Brush.Status.Queued.Fg"
                    };
                    if (Application.Current.TryFindResource(key) is Brush brush)
                    {
                        return brush;
                    }
                }
            }
            // Gray is shown when the value is not a status, when no application exists, or when
            // the themed key is absent.
            return Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
