using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Controls;

/// <summary>Outline entry colour by heading level: level 1 in TextPrimary, deeper levels in TextSecondary.</summary>
public sealed class OutlineLevelConverter : IValueConverter
{
    public static readonly OutlineLevelConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Application.Current?.FindResource(value is int level && level <= 1 ? "TextPrimary" : "TextSecondary");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Outline entry weight by heading level: SemiBold for level 1, Normal below.</summary>
public sealed class OutlineFontWeightConverter : IValueConverter
{
    public static readonly OutlineFontWeightConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int level && level <= 1 ? FontWeight.SemiBold : FontWeight.Normal;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>An indent in pixels as a left margin.</summary>
public sealed class IndentToMarginConverter : IValueConverter
{
    public static readonly IndentToMarginConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new Thickness(System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture), 0, 0, 0);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
