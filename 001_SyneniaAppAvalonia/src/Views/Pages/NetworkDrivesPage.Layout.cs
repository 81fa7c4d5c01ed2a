using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Network drives page layout: header, empty state, drive cards and the edit panel with its file-type chips.</summary>
public partial class NetworkDrivesPage
{
    private void InitializeComponent()
    {
        var empty = new StackPanel { Spacing = 4, Children = { DrivesText("NetDrive_Empty", 16), DrivesText("NetDrive_EmptyDesc", 12) } };
        empty.Bind(IsVisibleProperty, new Binding("!Drives.Count"));
        var root = (StackPanel)BuildRootStackPanel();
        root.Margin = new Thickness(30, 20, 30, 20);
        root.Children.Add(DrivesText("NetDrive_Title", 24));
        root.Children.Add(DrivesText("NetDrive_Subtitle", 13));
        root.Children.Add(empty);
        root.Children.Add(DrivesList("Drives", () => new StackPanel(), BuildDriveCard));
        root.Children.Add(DrivesList("FileExtensions", () => (Panel)BuildWrapPanel(), BuildExtensionChip));

        var close = new Button { [!ContentControl.ContentProperty] = new DynamicResourceExtension("Common_Close"), [!Button.CommandProperty] = new Binding("CloseEditDialogCommand") };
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
