/*
 * Converts a bound flag to a font weight for XAML bindings. Only a boxed true gives SemiBold;
 * false, null or any non-bool value give Normal.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Converters;

/// <summary>SemiBold for true (e.g. the active file), Normal otherwise.</summary>
public sealed class BoolToFontWeightConverter : IValueConverter
{
    public static readonly BoolToFontWeightConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? FontWeight.SemiBold : FontWeight.Normal;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
