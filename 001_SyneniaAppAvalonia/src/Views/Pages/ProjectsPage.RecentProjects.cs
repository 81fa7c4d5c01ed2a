/*
 * Builds in code the visual tree for one row of a recent-projects list: a full-width ghost-styled
 * button that shows an icon, a name and path stack, and a right-aligned strip with file count,
 * folder size, last-opened date and a remove button. Every text binding reads from the row's
 * DataContext, which is a recent-project item. The two buttons get their commands from the page's
 * view model through PageCommandBinding and pass the item itself as the parameter. Colors and the
 * tooltip text come from dynamic resources, so a theme or language change updates rows already
 * shown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        /// <summary>
        /// Each call returns a new row whose bindings have no source until the row receives an item
        /// as its DataContext.
        /// </summary>
        public static object BuildRecentProjectRow(IServiceProvider serviceProvider)
        {
            var rowButton = new Button();
            rowButton.Classes.Add("SyneniaGhost");
            rowButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            rowButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            rowButton.Padding = new Thickness(12, 10, 12, 10);
            rowButton.Margin = new Thickness(0, 1, 0, 1);
            rowButton.Bind(Button.CommandProperty, PageCommandBinding("OpenRecentProjectCommand"));
            // A path-less Binding targets the DataContext itself, so the command receives the
            // whole project item rather than one of its properties.
            rowButton.Bind(Button.CommandParameterProperty, new Binding());

            // The middle star column takes the width left over after the two Auto columns. Because
            // that width is bounded, the path text can be trimmed instead of pushing the info
            // strip off the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            rowButton.Content = grid;

            var iconBorder = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(8)
            };
            // DynamicResourceExtension re-resolves the brush whenever the resource dictionary
            // changes, unlike a value read once at build time.
            iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBlueSubtle"));
            grid.Children.Add(iconBorder);

            var folderIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Folder,
                Width = 18,
                Height = 18
            };
            folderIcon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
            folderIcon.HorizontalAlignment = HorizontalAlignment.Center;
            folderIcon.VerticalAlignment = VerticalAlignment.Center;
            iconBorder.Child = folderIcon;

            var namePanel = new StackPanel
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the star column. The icon border is given no column, so it stays in
            // column 0.
            Grid.SetColumn(namePanel, 1);
            grid.Children.Add(namePanel);

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontSize = 14;
            nameText.FontWeight = FontWeight.SemiBold;
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            namePanel.Children.Add(nameText);

            var pathText = new TextBlock();
            pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
            pathText.FontSize = 11;
            pathText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            // Trimming takes effect only because column 1 limits the panel's width; a long path
            // then ends in an ellipsis.
            pathText.TextTrimming = TextTrimming.CharacterEllipsis;
            namePanel.Children.Add(pathText);

            var infoPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(infoPanel, 2);
            grid.Children.Add(infoPanel);

            var fileCountText = new TextBlock { FontSize = 11 };
            fileCountText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            fileCountText.VerticalAlignment = VerticalAlignment.Center;
            // The count and the literal suffix are separate runs, so only the number is bound; a
            // FileCount of 12 renders as "12 md".
            var fileCountRun = new Run();
            fileCountRun.Bind(Run.TextProperty, new Binding("FileCount"));
            fileCountText.Inlines!.Add(fileCountRun);
            fileCountText.Inlines.Add(new Run { Text = " md" });
            infoPanel.Children.Add(fileCountText);

            var folderSizeText = new TextBlock();
            folderSizeText.Bind(TextBlock.TextProperty, new Binding("FolderSizeDisplay"));
            folderSizeText.FontSize = 11;
            folderSizeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            folderSizeText.VerticalAlignment = VerticalAlignment.Center;
            // With a 50-unit minimum and right alignment, short size strings keep the same width,
            // so the date beside them stays in place.
            folderSizeText.MinWidth = 50;
            folderSizeText.TextAlignment = TextAlignment.Right;
            infoPanel.Children.Add(folderSizeText);

            var lastOpenedText = new TextBlock();
            // The format gives a zero-padded day, month and four-digit year separated by dots,
            // whatever the current culture's date pattern.
            lastOpenedText.Bind(TextBlock.TextProperty, new Binding("LastOpened") { StringFormat = "{0:dd.MM.yyyy}" });
            lastOpenedText.FontSize = 11;
            lastOpenedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            lastOpenedText.VerticalAlignment = VerticalAlignment.Center;
            infoPanel.Children.Add(lastOpenedText);

            var removeButton = new Button();
            removeButton.Classes.Add("SyneniaIcon");
            removeButton.Width = 24;
            removeButton.Height = 24;
            removeButton.Padding = new Thickness(3);
            removeButton.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip text is a resource key, so it follows the active language dictionary.
            removeButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Projects_RemoveFromRecent"));
            // This resolves through the same nearest-UserControl lookup as the row's open command,
            // so both actions reach one view model.
            removeButton.Bind(Button.CommandProperty, PageCommandBinding("RemoveRecentProjectCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            infoPanel.Children.Add(removeButton);

            var removeIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.Close,
                Width = 13,
                Height = 13
            };
            removeIcon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            removeButton.Content = removeIcon;

            return rowButton;
        }

        /// <summary>
        /// The result binds to a named property on the DataContext of the nearest UserControl
        /// ancestor instead of on the row's own item. For example, "OpenRecentProjectCommand"
        /// becomes the path "DataContext.OpenRecentProjectCommand". If another UserControl lies
        /// between the row and the page, that control's DataContext is used instead.
        /// </summary>
        private static Binding PageCommandBinding(string commandName)
        {
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }
    }
}
