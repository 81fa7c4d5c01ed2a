/*
 * Supplies a shared template that renders group headers as a small alert icon beside a semibold
 * caption; the factory ignores its arguments, so each built header draws its text from its data
 * context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SkillsManagerPage : UserControl
{
    private static readonly FuncDataTemplate<object> AlertGroupHeaderTemplate = new((_, _) =>
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        // The icon brush is a fixed opaque color, so unlike the caption it does not follow theme
        // resources.
        panel.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircleOutline,
            Width = 14,
            Height = 14,
            Foreground = new ImmutableSolidColorBrush(0xFFD32F2F)
        });

        var caption = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        // A path-less binding uses the whole data context, so the header item itself becomes the
        // caption.
        caption.Bind(TextBlock.TextProperty, new Binding());
        // Resolved dynamically, so theme changes recolor existing headers.
        caption.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        panel.Children.Add(caption);

        return panel;
    });
}
