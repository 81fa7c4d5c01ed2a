/*
 * Builds, in code, the header shown for one editor tab: a bordered horizontal row holding a switch
 * button (file icon, file name, unsaved dot) and a close button. Bindings without an explicit
 * source read the header's own DataContext, the tab item, through IsActive, FileName and
 * HasUnsavedChanges. The two commands are looked up on the DataContext of the enclosing Window,
 * and both buttons pass the tab item itself as the command parameter, so the window-level commands
 * know which tab to act on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Synenia.App.Avalonia.Views.Controls;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views;

public partial class MainWindow : global::Avalonia.Controls.Window
{
    private const MaterialIconKind TabFileIconKind = MaterialIconKind.FileDocumentOutline;
    private const MaterialIconKind TabCloseIconKind = MaterialIconKind.Close;

    /// <summary>
    /// Prefixing the path with DataContext and searching for the nearest Window ancestor makes the
    /// command resolve on the window's view model rather than on the tab item; "CloseTabCommand"
    /// becomes DataContext.CloseTabCommand of that Window.
    /// </summary>
    private static Binding WindowCommandBinding(string commandName) =>
        new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(global::Avalonia.Controls.Window),
            },
        };

    /// <summary>
    /// Creates a new control tree on every call and returns the Border as its root, so no controls
    /// are shared between tabs.
    /// </summary>
    private static Control BuildTabHeader()
    {
        var border = new Border
        {
            Padding = new Thickness(8, 0, 8, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
        // A dynamic resource keeps the brush following later changes to the BorderDefault resource
        // instead of fixing it at build time.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
        // The background, like the file name's foreground, is derived from IsActive through a
        // converter, so the active tab looks different from the others.
        border.Bind(Border.BackgroundProperty, new Binding("IsActive") { Converter = TabActiveBackgroundConverter.Instance });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.Child = row;

        var switchButton = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0),
        };
        switchButton.Classes.Add("SyneniaGhost");
        switchButton.Bind(Button.CommandProperty, WindowCommandBinding("SwitchTabCommand"));
        // An empty Binding binds to the DataContext itself, which hands the tab item to the
        // command.
        switchButton.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(switchButton);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        switchButton.Content = content;

        var fileIcon = new MaterialIcon
        {
            Kind = TabFileIconKind,
            Width = 12,
            Height = 12,
        };
        fileIcon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        content.Children.Add(fileIcon);

        var fileName = new TextBlock { FontSize = 11.5 };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.Bind(TextBlock.ForegroundProperty, new Binding("IsActive") { Converter = TabActiveForegroundConverter.Instance });
        content.Children.Add(fileName);

        var unsavedMarker = new TextBlock
        {
            Text = "•",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
        };
        unsavedMarker.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
        // The dot is visible only while HasUnsavedChanges is true.
        unsavedMarker.Bind(Visual.IsVisibleProperty, new Binding("HasUnsavedChanges"));
        content.Children.Add(unsavedMarker);

        // The close button is a sibling of the switch button in the row, not nested inside it, so
        // clicking it does not also raise the switch command.
        var closeButton = new Button
        {
            Width = 18,
            Height = 18,
            Padding = new Thickness(0),
            Opacity = 0.5,
        };
        closeButton.Classes.Add("SyneniaIcon");
        closeButton.Bind(Button.CommandProperty, WindowCommandBinding("CloseTabCommand"));
        closeButton.Bind(Button.CommandParameterProperty, new Binding());
        closeButton.Content = new MaterialIcon
        {
            Kind = TabCloseIconKind,
            Width = 10,
            Height = 10,
        };
        row.Children.Add(closeButton);

        return border;
    }
}
