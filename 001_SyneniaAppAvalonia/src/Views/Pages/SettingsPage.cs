/*
 * Builds the visual trees for three item templates in code: a rounded chip for an ignored
 * directory, and two-column rows for catalog and trusted sources. Each builder creates fresh
 * controls on every call. Each one binds the current item, through an empty Binding, to both the
 * shown text and a button's CommandParameter. It finds the command through a FindAncestor binding
 * that walks up to an enclosing control's DataContext. Colors are bound through
 * DynamicResourceExtension keys, so they follow resource changes at runtime instead of being fixed
 * at build time.
 */
namespace Synenia.App.Avalonia.Views.Pages;

using global::System;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Data;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Markup.Xaml.MarkupExtensions;
using global::Avalonia.Media;
using global::Material.Icons;
using global::Material.Icons.Avalonia;
public partial class SettingsPage : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Glyph shown on the chip's remove button.
        /// </summary>
        private const MaterialIconKind RemoveIconKind = MaterialIconKind.Close;

        /// <summary>
        /// The returned Border is the template root. Its inherited DataContext is the item being
        /// shown, which is what every empty Binding below resolves against.
        /// </summary>
        public static System.Object BuildIgnoredDirChip(System.IServiceProvider param)
        {
            var border = new Border();
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SidebarHoverItem"));
            border.CornerRadius = new CornerRadius(12, 12, 12, 12);
            border.Padding = new Thickness(8, 3, 8, 3);
            // Only the right and bottom margins are set, so neighbouring chips are spaced 6 apart
            // without extra space on the leading and top edges.
            border.Margin = new Thickness(0, 0, 6, 6);

            var panel = new StackPanel();
            border.Child = panel;
            panel.Orientation = Orientation.Horizontal;
            panel.Spacing = 6;

            var label = new TextBlock();
            panel.Children.Add(label);
            // An empty Binding yields the DataContext itself, so the label shows the item's own
            // value rather than a property of it.
            label.Bind(TextBlock.TextProperty, new Binding());
            label.FontSize = 11;
            label.FontWeight = FontWeight.Medium;
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            label.VerticalAlignment = VerticalAlignment.Center;

            var removeButton = new Button();
            panel.Children.Add(removeButton);
            removeButton.Classes.Add("SyneniaIcon");
            // The search stops at the nearest ancestor UserControl, and the command is read from
            // that control's DataContext through the KnowledgeSettings path. If the chip is placed
            // inside a different UserControl, that one is matched instead.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.KnowledgeSettings.RemoveIgnoredDirCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // The item itself becomes the parameter, so the command receives the same value the
            // label displays.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            // A 16x16 button with zero padding around a 10x10 icon leaves 3 pixels on each side.
            removeButton.Width = 16;
            removeButton.Height = 16;
            removeButton.Padding = new Thickness(0, 0, 0, 0);

            var icon = new MaterialIcon();
            removeButton.Content = icon;
            icon.Kind = RemoveIconKind;
            icon.Width = 10;
            icon.Height = 10;
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMuted"));

            return border;
        }
        public static System.Object BuildCatalogSourceRow(System.IServiceProvider param)
        {
            var grid = new Grid();
            // The star column takes all remaining width for the text, and the Auto column sizes to
            // the button, keeping it at the right edge at its natural width.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            };
            grid.Margin = new Thickness(0, 2, 0, 2);

            var sourceText = new TextBlock();
            grid.Children.Add(sourceText);
            Grid.SetColumn(sourceText, 0);
            sourceText.Bind(TextBlock.TextProperty, new Binding());
            // The font family is a comma-separated fallback list, and the first available family
            // is used.
            sourceText.FontFamily = new FontFamily("Cascadia Code,Consolas,monospace");
            sourceText.FontSize = 12;
            sourceText.VerticalAlignment = VerticalAlignment.Center;
            sourceText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 1);
            // Unlike the chip, this binding searches for the ItemsControl ancestor. That control's
            // DataContext holds the command, whereas the row's own DataContext is only the item.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCatalogSourceCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Content = "Remove";
            removeButton.Padding = new Thickness(10, 4, 10, 4);
            removeButton.FontSize = 11;

            return grid;
        }
        /// <summary>
        /// Uses the same layout and bindings as the catalog row and differs only in the command
        /// path and the button caption.
        /// </summary>
        public static System.Object BuildTrustedSourceRow(System.IServiceProvider param)
        {
            var grid = new Grid();
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            };
            grid.Margin = new Thickness(0, 2, 0, 2);

            var sourceText = new TextBlock();
            grid.Children.Add(sourceText);
            Grid.SetColumn(sourceText, 0);
            sourceText.Bind(TextBlock.TextProperty, new Binding());
            sourceText.FontFamily = new FontFamily("Cascadia Code,Consolas,monospace");
            sourceText.FontSize = 12;
            sourceText.VerticalAlignment = VerticalAlignment.Center;
            sourceText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));

            var untrustButton = new Button();
            grid.Children.Add(untrustButton);
            Grid.SetColumn(untrustButton, 1);
            // Resolves RemoveTrustedSourceCommand on the enclosing ItemsControl's DataContext and
            // passes the row's item as the parameter.
            untrustButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveTrustedSourceCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            untrustButton.Bind(Button.CommandParameterProperty, new Binding());
            untrustButton.Content = "Untrust";
            untrustButton.Padding = new Thickness(10, 4, 10, 4);
            untrustButton.FontSize = 11;

            return grid;
        }
    }
}
