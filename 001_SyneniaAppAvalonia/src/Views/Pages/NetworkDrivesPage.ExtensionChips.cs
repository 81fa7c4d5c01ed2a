/*
 * Builds the page's small visual pieces in code instead of markup: a spaced root stack, horizontal
 * wrap panels, removable file-extension chips and checkbox rows with a folder icon and name. The
 * two chip builders share one factory and differ only in which remove command they bind. Each chip
 * shows its own data item and finds its remove command on the DataContext of the nearest enclosing
 * ItemsControl. Each row binds its checkbox to IsSelected and its label to Name on the item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class NetworkDrivesPage : UserControl
{
    public NetworkDrivesPage()
    {
        InitializeComponent();
    }

    private static Control BuildRootStackPanel()
    {
        return new StackPanel { Spacing = 12 };
    }

    private static Control BuildWrapPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    private static Control BuildExtensionChip()
    {
        // Binds the chip's remove button to RemoveFileExtensionCommand; the editable variant below
        // uses EditRemoveFileExtensionCommand.
        return CreateFileExtensionChip("RemoveFileExtensionCommand");
    }

    private static Control BuildSecondaryWrapPanel()
    {
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    private static Control BuildEditableExtensionChip()
    {
        return CreateFileExtensionChip("EditRemoveFileExtensionCommand");
    }

    /// <summary>
    /// The name is joined onto "DataContext.", so passing "EditRemoveFileExtensionCommand" yields
    /// the path DataContext.EditRemoveFileExtensionCommand.
    /// </summary>
    private static Control CreateFileExtensionChip(string removeCommandName)
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 4, 4)
        };
        // A dynamic resource keeps the chip colour tied to the AccentBlue resource, so it updates
        // if that resource changes.
        chip[!Border.BackgroundProperty] = new DynamicResourceExtension("AccentBlue");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        chip.Child = content;

        var label = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A path-less binding shows the chip's DataContext itself, the item it was built for.
        label[!TextBlock.TextProperty] = new Binding();
        content.Children.Add(label);

        var removeButton = new Button
        {
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The chip's own DataContext is the item, so the command is looked up on the nearest
        // ItemsControl ancestor's DataContext. Without such an ancestor the binding does not
        // resolve.
        removeButton[!Button.CommandProperty] = new Binding("DataContext." + removeCommandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
        // Passes the item itself, so the command knows which extension to remove.
        removeButton[!Button.CommandParameterProperty] = new Binding();
        removeButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.Close,
            Width = 12,
            Height = 12,
            Foreground = Brushes.White
        };
        content.Children.Add(removeButton);

        return chip;
    }

    private static Control BuildSelectableItemRow()
    {
        // A fixed 28-unit height keeps every row the same size.
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Height = 28
        };

        var checkBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        checkBox[!ToggleButton.IsCheckedProperty] = new Binding("IsSelected");
        row.Children.Add(checkBox);

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.Folder,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBlue");
        row.Children.Add(icon);

        var name = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        name[!TextBlock.TextProperty] = new Binding("Name");
        name[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary");
        row.Children.Add(name);

        return row;
    }
}
