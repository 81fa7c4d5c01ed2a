/*
 * Builds, in code, one row of the command palette list: an icon, a stacked label and category, and
 * a right-hand shortcut text. Every value is bound by name to the row's inherited DataContext
 * (Icon, Label, Category, Shortcut), and colours come from dynamic theme resources so they follow
 * resource changes at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views;

partial class MainWindow : global::Avalonia.Controls.Window
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Each call returns a new control tree, and no DataContext is set here, so the bindings
        /// resolve against whatever item the hosting container assigns.
        /// </summary>
        public static object BuildCommandPaletteRow(global::System.IServiceProvider serviceProvider)
        {
            // Auto, Star, Auto: the icon and shortcut take their natural widths and the text
            // column takes the rest, pushing the shortcut to the right edge; in a 400-wide row
            // with a 30-wide icon (18 plus a 12 margin) and a 50-wide shortcut, the text gets 320.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };

            var icon = new MaterialIcon
            {
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);
            // Looked up in the application resources, since a row built from code has no XAML
            // service provider; if the resource is not an IValueConverter, the cast yields null
            // and the binding passes Icon through unconverted.
            var iconConverter = Application.Current?.FindResource("StringToIconKind") as IValueConverter;
            icon.Bind(MaterialIcon.KindProperty, new Binding("Icon") { Converter = iconConverter });
            // A dynamic resource is re-resolved whenever "TextSecondary" changes, unlike a
            // one-time lookup.
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            grid.Children.Add(icon);

            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textPanel, 1);

            var label = new TextBlock
            {
                FontSize = 14
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            textPanel.Children.Add(label);

            var category = new TextBlock
            {
                FontSize = 11
            };
            category.Bind(TextBlock.TextProperty, new Binding("Category"));
            category.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            // A null or empty Category hides the line, and a hidden control takes no layout space,
            // so the label sits centred alone.
            category.Bind(Visual.IsVisibleProperty, new Binding("Category") { Converter = StringConverters.IsNotNullOrEmpty });
            textPanel.Children.Add(category);

            grid.Children.Add(textPanel);

            var shortcut = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(shortcut, 2);
            shortcut.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
            shortcut.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            // The shortcut column collapses to zero width when Shortcut is null or empty.
            shortcut.Bind(Visual.IsVisibleProperty, new Binding("Shortcut") { Converter = StringConverters.IsNotNullOrEmpty });
            grid.Children.Add(shortcut);

            return grid;
        }
    }
}
