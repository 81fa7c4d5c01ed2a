/*
 * Builds two item templates in code for the main window: a compact icon-and-name row, and a
 * clickable search-result entry. Both return plain control trees whose bindings resolve against
 * whatever item becomes their data context. Colors come from theme resource keys through resource
 * observables rather than fixed brushes. A search-result click is routed to a sidebar command on
 * the window's own view model, with the clicked item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Synenia.App.Avalonia.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a 20-pixel-high row: an icon in the auto-sized first column and the item's Name in
    /// the remaining star column.
    /// </summary>
    private Control BuildIconItemTemplate()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Height = 20
        };

        var icon = new MaterialIcon();
        grid.Children.Add(icon);
        // The item supplies IconKind as a string, so the window's StringToIconKind resource
        // converts it; the 'as' cast leaves the converter null if that resource is missing or is
        // not an IValueConverter.
        icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind")
        {
            Converter = this.FindResource("StringToIconKind") as IValueConverter
        });
        icon.Width = 14;
        icon.Height = 14;
        // Binding to the resource observable keeps the brush in step with the resource, so a
        // changed theme recolors existing rows.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextSecondary"));
        icon.VerticalAlignment = VerticalAlignment.Center;

        var name = new TextBlock();
        grid.Children.Add(name);
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontSize = 12;
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
        name.VerticalAlignment = VerticalAlignment.Center;
        // The star column caps the text width, so long names end in an ellipsis instead of
        // widening the row.
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.Margin = new Thickness(6, 0, 0, 0);

        return grid;
    }

    private Control BuildSearchResultTemplate()
    {
        var button = new Button();
        button.Classes.Add("SyneniaGhost");
        // The button's own data context is the result item, so the command is reached by walking
        // up to the enclosing Window and through its view model's Sidebar.
        button.Bind(Button.CommandProperty, new Binding("DataContext.Sidebar.OpenSearchResultCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        // An empty binding passes the whole result item to the command.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(0, 0, 0, 0);

        var content = new StackPanel { Spacing = 2 };
        button.Content = content;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        content.Children.Add(header);

        var icon = new MaterialIcon();
        header.Children.Add(icon);
        icon.Kind = MaterialIconKind.FileDocumentOutline;
        icon.Width = 12;
        icon.Height = 12;
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextSecondary"));
        icon.VerticalAlignment = VerticalAlignment.Center;

        var fileName = new TextBlock();
        header.Children.Add(fileName);
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.FontSize = 12;
        fileName.FontWeight = FontWeight.SemiBold;
        fileName.Bind(TextBlock.ForegroundProperty, fileName.GetResourceObservable("TextPrimary"));
        fileName.TextTrimming = TextTrimming.CharacterEllipsis;

        var location = new TextBlock();
        header.Children.Add(location);
        location.Bind(TextBlock.TextProperty, new Binding("LocationHint"));
        location.FontSize = 10;
        location.Bind(TextBlock.ForegroundProperty, location.GetResourceObservable("TextMuted"));
        location.VerticalAlignment = VerticalAlignment.Center;

        var context = new TextBlock();
        content.Children.Add(context);
        context.Bind(TextBlock.TextProperty, new Binding("Context"));
        // Hidden when HasContext is false, so entries without context collapse to the single
        // header line.
        context.Bind(Visual.IsVisibleProperty, new Binding("HasContext"));
        context.FontSize = 11;
        context.Bind(TextBlock.ForegroundProperty, context.GetResourceObservable("TextSecondary"));
        context.TextTrimming = TextTrimming.CharacterEllipsis;
        // 18 = icon width 12 + header spacing 6, which lines the context text up under the file
        // name.
        context.Margin = new Thickness(18, 0, 0, 0);

        return button;
    }
}
