/*
 * Creates, in code, the per-item visuals for a catalog section of the settings page: a category
 * filter button and an entry card with an add button. Item text is bound to each item's own data
 * context, while both commands come from the DataContext of the nearest ancestor ItemsControl.
 * These controls therefore only work when placed inside an ItemsControl whose DataContext exposes
 * McpClientFilterCategoryCommand and McpClientAddFromCatalogCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class SettingsPageLegacy : UserControl
    {
        /// <summary>
        /// Each call returns a new RelativeSource that walks up from the bound control to the first
        /// ItemsControl, so command bindings reach past the item's context.
        /// </summary>
        private static RelativeSource FindItemsControl() =>
            new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) };

        private static Control BuildCategoryFilterButton()
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(8, 4, 8, 4),
            };
            button.Classes.Add("SyneniaButton");
            button.Bind(Button.CommandProperty,
                new Binding("DataContext.McpClientFilterCategoryCommand") { RelativeSource = FindItemsControl() });
            // The parameter is the item's Name, so the filter command receives the category name
            // rather than the whole item.
            button.Bind(Button.CommandParameterProperty, new Binding("Name"));

            var label = new TextBlock();
            // With Name "Tools" and Count 4, the label reads "Tools (4)".
            label.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} ({1})",
                Bindings = { new Binding("Name"), new Binding("Count") }
            });
            button.Content = label;

            return button;
        }

        private static Control BuildCatalogEntryCard()
        {
            var card = new Border
            {
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(12, 8, 12, 8),
                CornerRadius = new CornerRadius(6),
            };
            // The resource observable updates the background whenever that brush resource changes.
            card.Bind(Border.BackgroundProperty,
                card.GetResourceObservable("SystemControlBackgroundChromeMediumLowBrush"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            card.Child = grid;

            var details = new StackPanel { Spacing = 2 };
            grid.Children.Add(details);

            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            details.Children.Add(name);

            var description = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            details.Children.Add(description);

            var origin = new TextBlock
            {
                FontSize = 10,
                Opacity = 0.5,
            };
            // With Category "Files" and Source "Local", this reads "Files · Local".
            origin.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} · {1}",
                Bindings = { new Binding("Category"), new Binding("Source") }
            });
            details.Children.Add(origin);

            var addButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(addButton, 1);
            addButton.Bind(ContentControl.ContentProperty, addButton.GetResourceObservable("Common_Add"));
            addButton.Classes.Add("SyneniaButton");
            addButton.Bind(Button.CommandProperty,
                new Binding("DataContext.McpClientAddFromCatalogCommand") { RelativeSource = FindItemsControl() });
            // A path-less binding passes the whole catalog item to the add command.
            addButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(addButton);

            return card;
        }
    }
}
