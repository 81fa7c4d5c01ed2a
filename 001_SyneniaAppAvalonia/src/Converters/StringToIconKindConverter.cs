/*
 * Parses an icon name into a MaterialIconKind ignoring case, so "folderopenoutline" matches like
 * "FolderOpenOutline". Unknown names or non-strings give null, and converting back returns the
 * kind's name.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Material.Icons;

namespace Synenia.App.Avalonia.Converters;

/// <summary>Turns an icon name such as "FolderOpenOutline" into its MaterialIconKind.</summary>
public sealed class StringToIconKindConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string name && Enum.TryParse<MaterialIconKind>(name, true, out var kind) ? kind : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value?.ToString();
}
