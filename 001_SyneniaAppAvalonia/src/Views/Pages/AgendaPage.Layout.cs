/*
 * Builds the agenda page in code: a localized title, the selected item's title, and cards bound to
 * Items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Agenda page layout: title, the stream cards and the selected item.</summary>
public partial class AgendaPage
{
    private void InitializeComponent()
    {
        var title = new TextBlock { FontSize = 24 };
        title.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Nav_Agenda"));
        var stream = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AgendaStreamItem>((_, _) =>
            {
                var card = new Border { Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 6) };
                card.Classes.Add("SyneniaCard");
                card.Bind(TagProperty, new Binding());
                card.PointerPressed += OnStreamCardPressed;
                var text = new StackPanel { Spacing = 2 };
                text.Children.Add(new TextBlock { FontWeight = global::Avalonia.Media.FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Title") });
                text.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("When") { StringFormat = "{0:dd.MM.yyyy HH:mm}" } });
                text.Children.Add(new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Detail") });
                card.Child = text;
                return card;
            }),
        };
        stream.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        var selected = new TextBlock { FontSize = 16, [!TextBlock.TextProperty] = new Binding("SelectedItem.Title") };
        Content = new ScrollViewer
        {
            Content = new StackPanel { Spacing = 16, Margin = new Thickness(30, 20, 30, 20), Children = { title, selected, stream } },
        };
    }
}
