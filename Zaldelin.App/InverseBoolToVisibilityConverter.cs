/*
 * WPF binding converter that collapses an element when the bound value is true and shows it
 * otherwise.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Zaldelin.App;

// True → Collapsed, False → Visible.
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// A null or non-bool value counts as false, so it gives Visible.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Both Hidden and Collapsed map back to true, and a non-Visibility value gives false.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v != Visibility.Visible;
}
