/*
 * Builds in code the item templates that draw a vertical chain of process steps.
 * BuildFlowNodesPanel makes the centered host panel, and BuildFlowNode makes one step from its
 * data context. Each step is a short connector line stacked above a rounded card. The card holds a
 * coloured circle with an icon, then a label, an optional application name and an optional
 * description. Theme colours come from dynamic resources, so the cards restyle when the resources
 * change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons.Avalonia;
namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class ProcessesPage : UserControl
    {

        private partial class ItemTemplates
        {
            /// <summary>
            /// The service provider argument is ignored. The panel is created fresh on each call.
            /// </summary>
            public static object BuildFlowNodesPanel(global::System.IServiceProvider _)
            {
                var panel = new StackPanel();
                // Spacing is zero so each step's 20‑pixel connector meets the card above it with
                // no gap. Both values are set at template priority rather than as local values.
                panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
                panel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
                return panel;
            }
            /// <summary>
            /// Returns a vertical stack of connector then card. Placed one after another in the
            /// host panel, these stacks form a continuous line of steps.
            /// </summary>
            public static object BuildFlowNode(global::System.IServiceProvider _)
            {
                var root = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // A 2×20 centered bar that draws the line between the previous card and this one.
                var connector = new Border
                {
                    Width = 2,
                    Height = 20,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                connector.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BorderDefault"));
                // The bound StepNumber is used directly as the visibility value, with no
                // converter. When the bar is hidden, its 20 pixels drop out of the layout.
                connector.Bind(Visual.IsVisibleProperty, new Binding("StepNumber"));
                root.Children.Add(connector);

                var card = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16, 10, 16, 10),
                    MinWidth = 280,
                    BorderThickness = new Thickness(1)
                };
                card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("InputBackground"));
                card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
                root.Children.Add(card);

                // The Auto column fits the 36‑pixel circle plus its 12‑pixel right margin. The
                // star column takes the rest of the card, which is at least 280 wide.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    }
                };
                card.Child = grid;

                // A corner radius of 18 is half the 36‑pixel size, which makes the border a
                // circle. Its fill comes from the item's NodeColor.
                var node = new Border
                {
                    Width = 36,
                    Height = 36,
                    CornerRadius = new CornerRadius(18),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(node, 0);
                node.Bind(Border.BackgroundProperty, new Binding("NodeColor"));
                grid.Children.Add(node);

                // The icon is fixed white rather than themed, so it keeps the same contrast
                // against whatever NodeColor the item supplies.
                var icon = new MaterialIcon
                {
                    Width = 18,
                    Height = 18,
                    Foreground = new ImmutableSolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                icon.Bind(MaterialIcon.KindProperty, new Binding("IconKind"));
                node.Child = icon;

                var details = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(details, 1);
                grid.Children.Add(details);

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                details.Children.Add(header);

                var label = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                header.Children.Add(label);

                var application = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                application.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                // A null or empty Application hides this text block, leaving the label alone in
                // the header row.
                application.Bind(Visual.IsVisibleProperty, new Binding("Application") { Converter = StringConverters.IsNotNullOrEmpty });
                application.Bind(TextBlock.TextProperty, new Binding("Application"));
                header.Children.Add(application);

                // Long descriptions are cut with an ellipsis at the card's width instead of
                // wrapping. The block is hidden entirely when Description is null or empty.
                var description = new TextBlock
                {
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                description.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = StringConverters.IsNotNullOrEmpty });
                details.Children.Add(description);

                return root;
            }
        }
    }
}
