using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Bridge connections page layout: header, empty state and the connection cards.</summary>
public partial class BridgeConnectionsPage
{
    private void InitializeComponent()
    {
        var empty = new StackPanel { Spacing = 4, Children = { BridgeText("Bridge_Empty", 16), BridgeText("Bridge_EmptyDesc", 12) } };
        empty.Bind(IsVisibleProperty, new Binding("!Connections.Count"));
        var cards = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)XamlClosure_28.Build_2(null!)),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Connections"));
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(30, 20, 30, 20),
                Children = { BridgeText("Nav_DatabaseBridge", 24), BridgeText("Bridge_Subtitle", 13), empty, cards },
            },
        };
    }

    private static TextBlock BridgeText(string key, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(key));
        return text;
    }
}
