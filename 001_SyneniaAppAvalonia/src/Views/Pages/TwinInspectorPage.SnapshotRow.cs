/*
 * Builds one row of a snapshot list in code rather than XAML. A bordered grid holds four text
 * cells and a delete button, and each binds to the row's data item by property name. Brushes and
 * the tooltip are taken from resource observables, so they follow resource changes instead of
 * being read once. The builders are static and keep no state, so each call returns a new,
 * independent control tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Synenia.App.Avalonia.ViewModels.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons.Avalonia;
using Material.Icons;
using Avalonia.Collections;
using Avalonia.Layout;
using System.Runtime.Versioning;
using Avalonia.Data;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class TwinInspectorPage : UserControl
{
    private static Control BuildSnapshotRow()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 4, 6, 4)
        };
        // Only the bottom edge is one pixel thick, so stacked rows are separated by a single line.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderDefault"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,80,80,80,Auto")
        };
        border.Child = grid;

        grid.Children.Add(CreateSnapshotCell(0, "Display", false));
        grid.Children.Add(CreateSnapshotCell(1, "FileCount", true));
        grid.Children.Add(CreateSnapshotCell(2, "EntityCount", true));
        grid.Children.Add(CreateSnapshotCell(3, "RelationCount", true));

        var deleteButton = new Button
        {
            Width = 28,
            Height = 28,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(deleteButton, 4);
        deleteButton.Classes.Add("SyneniaGhost");
        // The row's DataContext is the snapshot item, so the command is read from the DataContext
        // of the enclosing ItemsControl.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteSnapshotCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A binding with no path yields the row's DataContext itself, so the command receives the
        // snapshot to delete.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        deleteButton.Bind(ToolTip.TipProperty, deleteButton.GetResourceObservable("Common_Delete"));

        var deleteIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.TrashCanOutline,
            Width = 14,
            Height = 14
        };
        deleteIcon.Bind(MaterialIcon.ForegroundProperty, deleteIcon.GetResourceObservable("TextMuted"));
        deleteButton.Content = deleteIcon;

        grid.Children.Add(deleteButton);

        return border;
    }

    private static TextBlock CreateSnapshotCell(int column, string path, bool muted)
    {
        var textBlock = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textBlock, column);
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        // Cells that are not muted keep their inherited foreground.
        if (muted)
        {
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextMuted"));
        }
        return textBlock;
    }
}
