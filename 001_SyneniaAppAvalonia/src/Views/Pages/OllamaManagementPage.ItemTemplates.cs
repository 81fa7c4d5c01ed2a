/*
 * Builds in code the control trees used as item templates on the Ollama management page: a
 * download button for each pullable item, a vertical panel with 6 pixel spacing, and a card with a
 * dot and a name for each model. Each call returns a new tree, and its bindings resolve against
 * the item the template is shown for.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class OllamaManagementPage : UserControl
{
    private static class ItemTemplates
    {
        public static object BuildPullModelButton(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 6, 6)
            };
            button.Classes.Add("SyneniaSecondary");
            // The button's own DataContext is the item, so this binding climbs to the nearest
            // ItemsControl and takes PullModelCommand from that control's DataContext.
            button.Bind(Button.CommandProperty, new Binding("DataContext.PullModelCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty binding path passes the whole item as the command parameter. The label
            // below shows that same item as its text.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            button.Content = content;

            content.Children.Add(new MaterialIcon
            {
                Kind = MaterialIconKind.Download,
                Width = 14,
                Height = 14
            });

            var label = new TextBlock();
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding());
            label.FontSize = 12;
            label.VerticalAlignment = VerticalAlignment.Center;

            return button;
        }

        public static object BuildSpacedStackPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a Spacing value set directly on the panel override this 6.
            panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        public static object BuildModelCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Background = new ImmutableSolidColorBrush(0xFFF0FDF4)
            };

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            card.Child = row;

            row.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new ImmutableSolidColorBrush(0xFF22C55E),
                VerticalAlignment = VerticalAlignment.Center
            });

            var nameText = new TextBlock();
            row.Children.Add(nameText);
            // Reads Name from the item, so items given to this template need that property.
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontWeight = FontWeight.Medium;
            nameText.FontSize = 14;
            // Tracks the TextPrimary resource as an observable, so the text colour follows later
            // resource changes instead of being read once.
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
            nameText.VerticalAlignment = VerticalAlignment.Center;

            return card;
        }
    }
}
