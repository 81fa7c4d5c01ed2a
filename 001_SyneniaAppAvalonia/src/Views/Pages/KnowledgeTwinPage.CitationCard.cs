/*
 * Builds, in code, the visual tree for one citation card: a bordered panel with the item's content
 * text above a footer row holding its creation time, an optional confidence badge and a horizontal
 * row of citation chips. All texts and visibility come from bindings against the card's
 * DataContext, and colours come from dynamic theme resources that follow theme changes.
 * BuildCitationCard plugs BuildItemsPanel and BuildCitationItem in as the citation list's panel
 * and item templates, so they run for the list's panel and for each citation.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class KnowledgeTwinPage : UserControl
{
    private partial class KnowledgeTwinPageViewBuilder
    {
        /// <summary>
        /// Returns the card as object; callers cast it to a control or use it as template content.
        /// </summary>
        public static object BuildCitationCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12, 12, 12, 12),
                CornerRadius = new CornerRadius(8),
                MaxWidth = 640
            };

            // The style matches the card and every Border inside it. The badge and chips bind
            // Background directly, which outranks a style setter, so only the card takes
            // SurfaceSubtle. Left alignment together with MaxWidth keeps the card from stretching
            // across its parent.
            var borderStyle = new Style(x => x.OfType<Border>());
            borderStyle.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left));
            borderStyle.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceSubtle")));
            card.Styles.Add(borderStyle);

            var layout = new StackPanel();
            card.Child = layout;

            var contentText = new TextBlock();
            layout.Children.Add(contentText);
            contentText.Bind(TextBlock.TextProperty, new Binding("Content"));
            contentText.FontSize = 13;
            contentText.TextWrapping = TextWrapping.Wrap;
            contentText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));

            var footer = new StackPanel();
            layout.Children.Add(footer);
            footer.Orientation = Orientation.Horizontal;
            footer.Spacing = 8;
            footer.Margin = new Thickness(0, 6, 0, 0);

            var createdAtText = new TextBlock();
            footer.Children.Add(createdAtText);
            createdAtText.Bind(TextBlock.TextProperty, new Binding("CreatedAtDisplay"));
            createdAtText.FontSize = 10;
            createdAtText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));

            var confidenceBadge = new Border();
            footer.Children.Add(confidenceBadge);
            // The badge collapses when HasConfidence is false, so no empty pill shows beside the
            // date.
            confidenceBadge.Bind(Visual.IsVisibleProperty, new Binding("HasConfidence"));
            confidenceBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ContentBackground"));
            confidenceBadge.CornerRadius = new CornerRadius(6);
            confidenceBadge.Padding = new Thickness(6, 1, 6, 1);

            var confidenceText = new TextBlock();
            confidenceBadge.Child = confidenceText;
            confidenceText.Bind(TextBlock.TextProperty, new Binding("ConfidenceDisplay"));
            confidenceText.FontSize = 10;
            confidenceText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentGreen"));

            var citations = new ItemsControl();
            footer.Children.Add(citations);
            citations.Bind(ItemsControl.ItemsSourceProperty, new Binding("Citations"));
            citations.Bind(Visual.IsVisibleProperty, new Binding("HasCitations"));
            // Both templates call the builders each time a panel or item is needed, so every
            // citation gets a fresh chip.
            citations.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildItemsPanel(serviceProvider));
            citations.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildCitationItem(serviceProvider));

            return card;
        }

        public static object BuildItemsPanel(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a style or local value on the panel override this orientation
            // and spacing.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return panel;
        }

        public static object BuildCitationItem(IServiceProvider serviceProvider)
        {
            var chip = new Border();
            chip.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ContentBackground"));
            chip.CornerRadius = new CornerRadius(6);
            chip.Padding = new Thickness(6, 1, 6, 1);

            var label = new TextBlock();
            chip.Child = label;
            // A Binding with no path binds to the DataContext itself, so each citation item's own
            // value becomes the chip text.
            label.Bind(TextBlock.TextProperty, new Binding());
            label.FontSize = 10;
            label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));

            return chip;
        }
    }
}
