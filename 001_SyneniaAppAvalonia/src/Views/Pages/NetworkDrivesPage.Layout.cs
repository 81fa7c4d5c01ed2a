/*
 * Builds the network drives page in code as one scrolling stack: title, add button, an empty-state
 * block, drive cards, and an add card and an edit card that show or hide with IsAddDialogOpen and
 * IsEditDialogOpen. Small helpers create the localized texts, command buttons, two-way text boxes
 * and bound item lists the layout is made from.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Network drives page layout: header, empty state, drive cards and the edit panel with its file-type chips.</summary>
public partial class NetworkDrivesPage
{
    /// <summary>
    /// The binding path "!Drives.Count" negates the count, so the empty state shows only when there
    /// are zero drives.
    /// </summary>
    private void InitializeComponent()
    {
        var empty = new StackPanel { Spacing = 4, Children = { DrivesText("NetDrive_Empty", 16), DrivesText("NetDrive_EmptyDesc", 12) } };
        empty.Bind(IsVisibleProperty, new Binding("!Drives.Count"));
        var root = (StackPanel)BuildRootStackPanel();
        root.Margin = new Thickness(30, 20, 30, 20);
        root.Children.Add(DrivesText("NetDrive_Title", 24));
        root.Children.Add(DrivesText("NetDrive_Subtitle", 13));
        root.Children.Add(DrivesButton("NetDrive_Add", "OpenAddDialogCommand"));
        root.Children.Add(empty);
        root.Children.Add(DrivesList("Drives", () => new StackPanel(), BuildDriveCard));

        var add = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    DrivesText("NetDrive_AddTitle", 16),
                    DrivesText("NetDrive_Label", 12),
                    DrivesBox("NewDriveLabel", "NetDrive_LabelWatermark"),
                    DrivesText("NetDrive_Path", 12),
                    DrivesBox("NewDrivePath", "NetDrive_PathWatermark"),
                    DrivesButton("NetDrive_SelectFolders", "LoadFoldersCommand"),
                    new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { DrivesButton("NetDrive_SelectAll", "SelectAllFoldersCommand"), DrivesButton("NetDrive_DeselectAll", "DeselectAllFoldersCommand") } },
                    DrivesList("Folders", () => new StackPanel(), BuildSelectableItemRow),
                    DrivesText("NetDrive_FileTypeFilter", 12),
                    ExtensionInput("AddFileExtensionCommand"),
                    DrivesList("FileExtensions", () => (Panel)BuildWrapPanel(), BuildExtensionChip),
                    new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { DrivesButton("NetDrive_Add", "AddDriveCommand"), DrivesButton("Common_Cancel", "CloseAddDialogCommand") } },
                },
            },
        };
        add.Classes.Add("SyneniaCard");
        add.Bind(IsVisibleProperty, new Binding("IsAddDialogOpen"));
        root.Children.Add(add);

        var close = DrivesButton("Common_Close", "CloseEditDialogCommand");
        var edit = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    DrivesText("NetDrive_EditTitle", 16),
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("EditingDrive.DrivePath") },
                    DrivesText("NetDrive_FileTypeFilter", 12),
                    ExtensionInput("EditAddFileExtensionCommand"),
                    DrivesList("EditFileExtensions", () => (Panel)BuildSecondaryWrapPanel(), BuildEditableExtensionChip),
                    close,
                },
            },
        };
        edit.Classes.Add("SyneniaCard");
        edit.Bind(IsVisibleProperty, new Binding("IsEditDialogOpen"));
        root.Children.Add(edit);
        Content = new ScrollViewer { Content = root };
    }

    private static TextBlock DrivesText(string key, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(key));
        return text;
    }

    private static Button DrivesButton(string key, string command) =>
        new() { [!ContentControl.ContentProperty] = new DynamicResourceExtension(key), [!Button.CommandProperty] = new Binding(command) };

    private static TextBox DrivesBox(string path, string watermarkKey) =>
        new() { [!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay }, [!TextBox.WatermarkProperty] = new DynamicResourceExtension(watermarkKey) };

    private static Control ExtensionInput(string command)
    {
        // Both the add card and the edit card bind their extension box to the same
        // NewFileExtension property; only the command passed in differs.
        var box = DrivesBox("NewFileExtension", "NetDrive_ExtWatermark");
        box.Width = 160;
        return new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { box, DrivesButton("Common_Add", command) } };
    }

    private static ItemsControl DrivesList(string path, Func<Panel> panel, Func<Control> build)
    {
        var list = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => panel()),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => build()),
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(path));
        return list;
    }
}
