using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Controls;

/// <summary>Background of an editor tab header: highlighted when the tab is active.</summary>
public sealed class TabActiveBackgroundConverter : IValueConverter
{
    public static readonly TabActiveBackgroundConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Brushes.White : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Foreground of an editor tab header: dark when the tab is active, grey otherwise.</summary>
public sealed class TabActiveForegroundConverter : IValueConverter
{
    public static readonly TabActiveForegroundConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? new SolidColorBrush(Color.Parse("#1F2328")) : new SolidColorBrush(Color.Parse("#57606A"));

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
