using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace Synenia.App.Avalonia.Converters;

/// <summary>The AccentBlue brush for true (e.g. the active file), TextPrimary otherwise, of the app's current theme.</summary>
public sealed class BoolToAccentForegroundConverter : IValueConverter
{
    public static readonly BoolToAccentForegroundConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Application.Current?.FindResource(Application.Current.ActualThemeVariant, value is true ? "AccentBlue" : "TextPrimary");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
