/*
 * Builds in code the visual for one file tree row: a kind icon, the item's name with file size and
 * modified date beneath it, and a button that opens a rename, duplicate and delete menu. Display
 * bindings read the row item, the data context each control inherits, while the menu commands come
 * from an enclosing UserControl's data context and get the row item as their parameter. Theme
 * colours and menu captions come from dynamic resources, so they follow theme and resource
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Synenia.App.Avalonia.Converters;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Models;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        /// <summary>
        /// Each call returns a new, unshared control tree whose bindings have no source yet; they
        /// resolve once the root receives a row item as its DataContext.
        /// </summary>
        public static object BuildFileTreeItem(IServiceProvider serviceProvider)
        {
            // The icon and menu columns size to their content and the info column takes the rest,
            // so a long name is trimmed with an ellipsis instead of pushing the menu button out of
            // view.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(2, 1, 2, 1)
            };

            var kindIcon = new MaterialIcon
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            kindIcon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
            // Bound as a dynamic resource rather than set once, so the icon colour follows theme
            // changes.
            kindIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            root.Children.Add(kindIcon);

            var infoGrid = new Grid
            {
                Margin = new Thickness(6, 0, 4, 0),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            Grid.SetColumn(infoGrid, 1);
            root.Children.Add(infoGrid);

            var nameText = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.Bind(TextBlock.FontWeightProperty, new Binding("IsActive") { Converter = BoolToFontWeightConverter.Instance });
            var nameForeground = nameText.Bind(TextBlock.ForegroundProperty, new Binding("IsActive") { Converter = BoolToAccentForegroundConverter.Instance });
            // The converter picks the brush of the current theme, so it runs again when the theme changes.
            nameText.ActualThemeVariantChanged += (_, _) => nameForeground.UpdateTarget();
            infoGrid.Children.Add(nameText);

            var detailsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            Grid.SetRow(detailsPanel, 1);
            // The "!" prefix negates the bound value, so the size and date line shows for files
            // and stays hidden for directories.
            detailsPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsDirectory"));
            infoGrid.Children.Add(detailsPanel);

            detailsPanel.Children.Add(CreateDetailText("FileSizeDisplay"));
            detailsPanel.Children.Add(CreateDetailText("ModifiedDateDisplay"));

            var menuButton = new Button
            {
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(menuButton, 2);
            menuButton.Classes.Add("SyneniaIcon");

            // Each row gets its own flyout and menu items, since they are created inside this
            // per-call builder.
            var flyout = new MenuFlyout();

            var renameItem = new MenuItem
            {
                Icon = new MaterialIcon { Kind = MaterialIconKind.PencilOutline, Width = 16, Height = 16 }
            };
            renameItem.Bind(MenuItem.HeaderProperty, new DynamicResourceExtension("Palette_Rename"));
            renameItem.Bind(MenuItem.CommandProperty, CreatePageCommandBinding("RenameSelectedCommand"));
            // A binding with no path yields the DataContext itself, so the page command receives
            // the row item whose menu was opened rather than relying on the current selection.
            renameItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            flyout.Items.Add(renameItem);

            var duplicateItem = new MenuItem
            {
                Icon = new MaterialIcon { Kind = MaterialIconKind.ContentCopy, Width = 16, Height = 16 }
            };
            duplicateItem.Bind(MenuItem.HeaderProperty, new DynamicResourceExtension("Projects_Duplicate"));
            duplicateItem.Bind(MenuItem.CommandProperty, CreatePageCommandBinding("DuplicateSelectedCommand"));
            duplicateItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            // Duplicate is offered only for files; rename and delete show for directories too.
            duplicateItem.Bind(Visual.IsVisibleProperty, new Binding("!IsDirectory"));
            flyout.Items.Add(duplicateItem);

            flyout.Items.Add(new Separator());

            var deleteItem = new MenuItem
            {
                Icon = new MaterialIcon
                {
                    Kind = MaterialIconKind.DeleteOutline,
                    Width = 16,
                    Height = 16,
                    Foreground = new ImmutableSolidColorBrush(Color.FromArgb(255, 239, 68, 68))
                }
            };
            deleteItem.Bind(MenuItem.HeaderProperty, new DynamicResourceExtension("Projects_Delete"));
            deleteItem.Bind(MenuItem.CommandProperty, CreatePageCommandBinding("DeleteSelectedCommand"));
            deleteItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            flyout.Items.Add(deleteItem);

            menuButton.Flyout = flyout;
            menuButton.Content = new MaterialIcon { Kind = MaterialIconKind.DotsVertical, Width = 14, Height = 14 };
            root.Children.Add(menuButton);

            return root;
        }

        /// <summary>
        /// Makes one small muted line of detail text bound to the given property path of the row
        /// item.
        /// </summary>
        private static TextBlock CreateDetailText(string path)
        {
            var text = new TextBlock { FontSize = 9 };
            text.Bind(TextBlock.TextProperty, new Binding(path));
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            // Visibility follows the string's length, so an empty value (length 0, converted to
            // false) hides the block and the horizontal panel shows no empty entry.
            text.Bind(Visual.IsVisibleProperty, new Binding(path + ".Length"));
            return text;
        }

        /// <summary>
        /// Builds a binding to a named command on a view model above the row, not on the row item.
        /// </summary>
        private static Binding CreatePageCommandBinding(string commandName)
        {
            // Walks up the logical tree to the nearest UserControl and reads the command from its
            // DataContext; if another UserControl sits between the row and the page, that one's
            // DataContext is used instead.
            return new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                }
            };
        }
    }
}
