/*
 * Compares the bound value's text with the converter parameter by exact, case-sensitive ordinal
 * match. Both sides go through ToString, so a null value equals only a null parameter.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Synenia.App.Avalonia.Converters;

/// <summary>True when the bound string equals the converter parameter.</summary>
public class StringEqualsConverter : IValueConverter
{
    public static readonly StringEqualsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
