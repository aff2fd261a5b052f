/*
 * Sets the visibility of a badge element from a NavBadge value, optionally filtered by a badge
 * name given as the parameter. Any other bound value collapses the element.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Pelnovo.Models.Navigation;

namespace Pelnovo.Converters;

public sealed class NavBadgeToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not NavBadge badge)
        {
            return Visibility.Collapsed;
        }

        string? parameterString = parameter as string;
        // Without a parameter, every badge other than None is visible.
        if (string.IsNullOrEmpty(parameterString))
        {
            return badge == NavBadge.None ? Visibility.Collapsed : Visibility.Visible;
        }

        // With a parameter, the element is visible only when the parameter names the current
        // badge, with case ignored. An unparseable name always collapses it.
        return Enum.TryParse<NavBadge>(parameterString, ignoreCase: true, out NavBadge expected) && badge == expected
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
