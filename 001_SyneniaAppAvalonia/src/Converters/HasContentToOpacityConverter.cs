/*
 * Maps a bound flag to opacity. Only a boxed false dims to 0.5; null or non-bool values stay fully
 * opaque at 1.0, and converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace Synenia.App.Avalonia.Converters;

/// <summary>Full opacity for items with content, dimmed for empty ones.</summary>
public sealed class HasContentToOpacityConverter : IValueConverter
{
    public static readonly HasContentToOpacityConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is false ? 0.5 : 1.0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
