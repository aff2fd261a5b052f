/*
 * Binds an enum value to a bool by comparing its name with a string parameter, so each of several
 * controls can match one member and write that member back when it turns true.
 */
using System.Globalization;
using System.Windows.Data;

namespace Pelnovo.Converters;

public sealed class EnumToBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return false;
        }

        string? parameterString = parameter as string;
        // The comparison ignores case, so value Dark with parameter "dark" gives true. A
        // non-string parameter compares against null and gives false.
        return string.Equals(value.ToString(), parameterString, StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Turning false returns DoNothing, so only the control that becomes true writes to the
        // source.
        if (value is not true || parameter is not string parameterString)
        {
            return Binding.DoNothing;
        }

        // Unwraps Nullable<T> so a nullable enum property still parses.
        var enumType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (!enumType.IsEnum || !Enum.TryParse(enumType, parameterString, ignoreCase: true, out object? parsed))
        {
            return Binding.DoNothing;
        }

        return parsed!;
    }
}
