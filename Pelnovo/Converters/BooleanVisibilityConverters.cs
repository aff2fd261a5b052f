/*
 * Value converters for WPF bindings that invert a bool, either into another bool or into a
 * Visibility.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Pelnovo.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true gives false; null and non-bool values give true.
        return value is not true;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only false maps back to true; true, null and any other value give false.
        return value is false;
    }
}

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Collapsed and Hidden both map back to true; Visible and non-Visibility values map to
        // false.
        return value is Visibility visibility && visibility != Visibility.Visible;
    }
}
