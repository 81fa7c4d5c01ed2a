/*
 * Builds item templates in code for the trash list and the Git staged-files list, plus a plain
 * text template that shows an item as it is. Each row is a Border holding a three-column grid: a
 * leading icon, a star-sized text column bound to the item's properties by name, and a trailing
 * button. The buttons reach page commands through ViewModelCommandBinding and pass their own row
 * item as the parameter, so one shared command serves every row.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        /// <summary>
        /// Expects an item exposing Name and DeletedAt; clicking restore hands that item to
        /// RestoreTrashItemCommand.
        /// </summary>
        public static object BuildTrashItemRow(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Margin = new Thickness(0, 2, 0, 2),
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(6, 6, 6, 6)
            };
            // Resource bindings re-read the value when the theme or language resources change,
            // instead of copying it once.
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceHover"));

            // The star column takes the leftover width, keeping the button at the right edge
            // whatever the name length.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            border.Child = grid;

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.FolderZip,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(MaterialIcon.ForegroundProperty, icon.GetResourceObservable("TextMuted"));
            // No column is set, so the icon falls into the grid's default first column, the Auto
            // one sized to its 16-pixel width.
            grid.Children.Add(icon);

            var textPanel = new StackPanel
            {
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Column 1 is the star column; the left margin spaces the text away from the icon.
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Medium
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
            textPanel.Children.Add(nameText);

            var deletedAtText = new TextBlock { FontSize = 11 };
            // Shows day-first with a 24-hour clock, independent of the current culture's date
            // pattern.
            deletedAtText.Bind(TextBlock.TextProperty, new Binding("DeletedAt") { StringFormat = "{0:dd.MM.yyyy HH:mm}" });
            deletedAtText.Bind(TextBlock.ForegroundProperty, deletedAtText.GetResourceObservable("TextMuted"));
            textPanel.Children.Add(deletedAtText);

            var restoreButton = new Button
            {
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11
            };
            Grid.SetColumn(restoreButton, 2);
            restoreButton.Classes.Add("SyneniaPrimary");
            restoreButton.Bind(Button.CommandProperty, ViewModelCommandBinding("RestoreTrashItemCommand"));
            // An empty binding passes the row's own item to the restore command.
            restoreButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(restoreButton);

            var restoreText = new TextBlock();
            restoreText.Bind(TextBlock.TextProperty, restoreText.GetResourceObservable("Projects_Restore"));
            restoreButton.Content = restoreText;

            // The Border, not the grid, is returned, so the margin and rounded background wrap the
            // whole row.
            return border;
        }

        public static object BuildTitleBlock(IServiceProvider serviceProvider)
        {
            // Only the font size is set; colour and other text properties come from inherited
            // styles.
            var textBlock = new TextBlock { FontSize = 12 };
            // Binds to the item itself, so the item is shown as text.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        /// <summary>
        /// Expects an item exposing FilePath. The background and icon brushes are fixed colour
        /// values rather than resource lookups, so unlike the trash row they stay the same when the
        /// theme changes.
        /// </summary>
        public static object BuildStagedFileRow(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Margin = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Background = new ImmutableSolidColorBrush(0x1048BB78u)
            };

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            border.Child = grid;

            var icon = new MaterialIcon
            {
                Kind = MaterialIconKind.CheckCircle,
                Width = 12,
                Height = 12,
                Foreground = new ImmutableSolidColorBrush(0xFF48BB78u),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(icon);

            // Trimming matters because the path sits in the star column: a long path is cut with
            // an ellipsis instead of pushing the unstage button out of the row.
            var pathText = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(6, 0, 6, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(pathText, 1);
            pathText.Bind(TextBlock.TextProperty, new Binding("FilePath"));
            pathText.Bind(TextBlock.ForegroundProperty, pathText.GetResourceObservable("TextPrimary"));
            grid.Children.Add(pathText);

            // A fixed 20 by 20 size keeps the unstage button the same in every row, whatever the
            // path length.
            var unstageButton = new Button
            {
                Width = 20,
                Height = 20
            };
            Grid.SetColumn(unstageButton, 2);
            unstageButton.Classes.Add("SyneniaIcon");
            // The tooltip text is observed from a resource, so it follows a language switch.
            unstageButton.Bind(ToolTip.TipProperty, unstageButton.GetResourceObservable("Git_Unstage"));
            unstageButton.Bind(Button.CommandProperty, ViewModelCommandBinding("GitUnstageFileCommand"));
            // Passes the staged file item itself to the unstage command.
            unstageButton.Bind(Button.CommandParameterProperty, new Binding());
            unstageButton.Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Minus,
                Width = 10,
                Height = 10
            };
            grid.Children.Add(unstageButton);

            return border;
        }

        /// <summary>
        /// Row templates receive the list item as their DataContext, so commands are read from the
        /// DataContext of the nearest UserControl ancestor, which is the page's view model unless
        /// the row sits inside another UserControl.
        /// </summary>
        private static Binding ViewModelCommandBinding(string commandName)
        {
            // The path is prefixed with DataContext so the command is read from the ancestor's
            // view model rather than from the control itself, e.g. "GitUnstageFileCommand" becomes
            // "DataContext.GitUnstageFileCommand".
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
