/*
 * Builds the item visuals for the sidebar's tag list and bookmark list in code, without markup.
 * Two static data templates each create a fresh ghost-styled button for every item, and a panel
 * template lays items out in a row. Each button binds its text to properties of the item it shows.
 * Its command comes from the enclosing window's DataContext.Sidebar, and the item itself is passed
 * as the parameter. Colors come from named resources, so they follow resource changes such as a
 * theme switch.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views;

/// <summary>The shell window.</summary>
public partial class MainWindow : global::Avalonia.Controls.Window
{
    /// <summary>
    /// The factory ignores both arguments. Bindings inside the button still resolve against the
    /// item, because the item becomes the generated button's DataContext.
    /// </summary>
    private static readonly IDataTemplate TagChipTemplate =
        new FuncDataTemplate<object>((_, _) => CreateTagChipButton());

    private static readonly IDataTemplate BookmarkItemTemplate =
        new FuncDataTemplate<object>((_, _) => CreateBookmarkItemButton());

    /// <summary>
    /// Stacks items left to right instead of the vertical stack an ItemsControl uses by default.
    /// </summary>
    private static readonly ITemplate<Panel?> HorizontalItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Inside a template the DataContext is the item, so the path climbs to the nearest ancestor
    /// Window and reads its DataContext. For example, "SelectTagCommand" resolves to
    /// DataContext.Sidebar.SelectTagCommand on the window. If there is no Window ancestor or
    /// Sidebar is null, the button ends up with no command.
    /// </summary>
    private static Binding SidebarCommandBinding(string commandName) =>
        new Binding($"DataContext.Sidebar.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        };

    private static Button CreateTagChipButton()
    {
        var button = new Button();
        button.Classes.Add("SyneniaGhost");
        button.Bind(Button.CommandProperty, SidebarCommandBinding("SelectTagCommand"));
        // An empty Binding yields the current DataContext, so the clicked tag item itself is the
        // command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(0, 0, 0, 0);

        // The icon and count columns size to their content, and the name takes whatever width
        // remains. A long name is therefore cut off with an ellipsis rather than pushing the count
        // out of view.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        button.Content = grid;

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.TagOutline,
            Width = 13,
            Height = 13,
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("AccentBlue"));
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var name = new TextBlock();
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.FontSize = 12;
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
        name.Margin = new Thickness(8, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(name);

        var count = new TextBlock();
        Grid.SetColumn(count, 2);
        count.Bind(TextBlock.TextProperty, new Binding("CountLabel"));
        count.FontSize = 10;
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextMuted"));
        count.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(count);

        return button;
    }

    private static Button CreateBookmarkItemButton()
    {
        var button = new Button();
        button.Classes.Add("SyneniaGhost");
        button.Bind(Button.CommandProperty, SidebarCommandBinding("OpenBookmarkCommand"));
        // As with tags, the bookmark item itself goes to OpenBookmarkCommand.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Padding = new Thickness(0, 0, 0, 0);

        // Two rows: a header holding the icon and file name, and the relative path beneath it.
        var content = new StackPanel { Spacing = 2 };
        button.Content = content;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        content.Children.Add(header);

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.Bookmark,
            Width = 12,
            Height = 12,
        };
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("AccentBlue"));
        icon.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(icon);

        var fileName = new TextBlock();
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.FontSize = 12;
        fileName.FontWeight = FontWeight.SemiBold;
        fileName.Bind(TextBlock.ForegroundProperty, fileName.GetResourceObservable("TextPrimary"));
        fileName.TextTrimming = TextTrimming.CharacterEllipsis;
        header.Children.Add(fileName);

        var relativePath = new TextBlock();
        relativePath.Bind(TextBlock.TextProperty, new Binding("RelativePath"));
        relativePath.FontSize = 10;
        relativePath.Bind(TextBlock.ForegroundProperty, relativePath.GetResourceObservable("TextMuted"));
        relativePath.TextTrimming = TextTrimming.CharacterEllipsis;
        // The 18-unit indent equals the 12-wide icon plus the header's 6-unit spacing, so the path
        // lines up under the file name.
        relativePath.Margin = new Thickness(18, 0, 0, 0);
        content.Children.Add(relativePath);

        return button;
    }
}
