/*
 * Builds in code the template for one file-tree row: a two-column grid with an icon and a name,
 * plus a context menu. Visibility bindings and the command parameter bind to the row's own item.
 * Commands come from the enclosing TreeView's DataContext through FromTreeView. CreateTreeMenuItem
 * gives each entry a resource-based header, an optional visibility binding, a command, and the
 * item itself as parameter. The seal submenu and its separator appear only while
 * SwissTrustLayer.IsEnabled is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Synenia.App.Avalonia.Converters;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views;

public partial class MainWindow : Window
{
    private Control BuildFileTreeItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(2, 1, 2, 1),
            Height = 22
        };
        // Row opacity follows the item's HasContent value, mapped through
        // HasContentToOpacityConverter.
        grid[!Visual.OpacityProperty] = new Binding("HasContent")
        {
            Converter = HasContentToOpacityConverter.Instance
        };

        var contextMenu = new ContextMenu();
        grid.ContextMenu = contextMenu;

        // The "!" prefix negates IsDirectory, so Download shows only for files and the next entry
        // only for directories. Each row gets exactly one of the two.
        contextMenu.Items.Add(CreateTreeMenuItem(
            "Sidebar_Download",
            FromTreeView("Sidebar.DownloadFileCommand"),
            new Binding("!IsDirectory"),
            MaterialIconKind.Download));

        contextMenu.Items.Add(CreateTreeMenuItem(
            "Sidebar_ZipAndDownload",
            FromTreeView("Sidebar.ZipAndDownloadFolderCommand"),
            new Binding("IsDirectory"),
            MaterialIconKind.FolderZip));

        // Passing null leaves IsVisible at its default, so this entry shows for files and
        // directories alike.
        contextMenu.Items.Add(CreateTreeMenuItem(
            "Sidebar_RevealInExplorer",
            FromTreeView("Sidebar.RevealInExplorerCommand"),
            null,
            MaterialIconKind.FolderOpen));

        var separator = new Separator();
        // The separator and the seal submenu bind to the same flag, so they appear and disappear
        // together.
        separator[!Visual.IsVisibleProperty] = FromTreeView("SwissTrustLayer.IsEnabled");
        contextMenu.Items.Add(separator);

        var sealMenu = new MenuItem();
        // A resource observable is used rather than a fixed string, so the header updates when the
        // resource changes.
        sealMenu.Bind(HeaderedSelectingItemsControl.HeaderProperty, sealMenu.GetResourceObservable("FileTree_Seal_Menu"));
        sealMenu[!Visual.IsVisibleProperty] = FromTreeView("SwissTrustLayer.IsEnabled");
        sealMenu.Icon = new MaterialIcon { Kind = MaterialIconKind.Seal, Width = 14, Height = 14 };

        // The three seal actions below are visible only when the item's IsPdf is true; the folder
        // picker is visible only for directories.
        sealMenu.Items.Add(CreateTreeMenuItem(
            "FileTree_Seal_Timestamp",
            FromTreeView("SealPdfTimestampCommand"),
            new Binding("IsPdf"),
            null));

        sealMenu.Items.Add(CreateTreeMenuItem(
            "FileTree_Seal_QesOnDemand",
            FromTreeView("SealPdfQesOnDemandCommand"),
            new Binding("IsPdf"),
            null));

        sealMenu.Items.Add(CreateTreeMenuItem(
            "FileTree_Seal_QesMab",
            FromTreeView("SealPdfQesMabCommand"),
            new Binding("IsPdf"),
            null));

        sealMenu.Items.Add(CreateTreeMenuItem(
            "FileTree_Seal_PickFromFolder",
            FromTreeView("OpenFolderSealPickerCommand"),
            new Binding("IsDirectory"),
            null));

        contextMenu.Items.Add(sealMenu);

        var icon = new MaterialIcon
        {
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The converter is looked up once, when the row is built; if the resource is missing, the
        // cast yields null and the binding gets no converter.
        icon[!MaterialIcon.KindProperty] = new Binding("IconKind")
        {
            Converter = this.FindResource("StringToIconKind") as IValueConverter
        };
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextSecondary"));
        grid.Children.Add(icon);

        var nameText = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 0, 0)
        };
        // Column 1 is star-sized, so the name takes the width left after the icon and is trimmed
        // with an ellipsis.
        Grid.SetColumn(nameText, 1);
        nameText[!TextBlock.TextProperty] = new Binding("Name");
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
        grid.Children.Add(nameText);

        return grid;
    }

    private static MenuItem CreateTreeMenuItem(string headerKey, BindingBase command, BindingBase? isVisible, MaterialIconKind? iconKind)
    {
        var item = new MenuItem();
        // The headerKey is a resource key, not display text.
        item.Bind(HeaderedSelectingItemsControl.HeaderProperty, item.GetResourceObservable(headerKey));
        if (isVisible != null)
        {
            item[!Visual.IsVisibleProperty] = isVisible;
        }
        item[!MenuItem.CommandProperty] = command;
        // An empty Binding targets the DataContext itself, so the command receives the tree item
        // the row represents.
        item[!MenuItem.CommandParameterProperty] = new Binding();
        if (iconKind.HasValue)
        {
            item.Icon = new MaterialIcon { Kind = iconKind.Value, Width = 14, Height = 14 };
        }
        return item;
    }

    // Binds against the MainWindowViewModel held by the enclosing TreeView.
    private static Binding FromTreeView(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(TreeView),
                Tree = TreeType.Logical
            }
        };
}
