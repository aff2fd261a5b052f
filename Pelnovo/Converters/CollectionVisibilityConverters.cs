/*
 * Visibility converters keyed on a count taken from an int, a long or an ICollection's Count. Any
 * other value, null included, counts as 0. One shows content when the count is above zero, the
 * other only when it is exactly zero.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Pelnovo.Converters;

public sealed class PositiveCountToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        int count = value switch
        {
            int i => i,
            long l => (int)l,
            System.Collections.ICollection collection => collection.Count,
            _ => 0
        };

        return count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}

public sealed class ZeroCountToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        int count = value switch
        {
            int i => i,
            long l => (int)l,
            System.Collections.ICollection collection => collection.Count,
            _ => 0
        };

        // A negative int is neither zero nor positive, so both converters collapse it: -1 gives
        // Collapsed here and in the positive converter.
        return count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
