/*
 * Builds in code the visual tree for one catalog card, meant as an item template whose DataContext
 * is a single catalog entry. A fixed-width bordered StackPanel stacks a header grid, a description
 * and a footer grid. Text and badge visibility bind to the entry's Name, Trust, Source, Category,
 * Description and Publisher, and theme colours and captions come from resource lookups. The
 * configure button reaches past the entry to the enclosing ItemsControl's DataContext for its
 * command and passes the entry itself as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Synenia.App.Avalonia.Converters;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPage : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Each call creates a new, unshared element tree. Nothing is cached, so every item gets
        /// its own controls and bindings.
        /// </summary>
        public static object BuildMcpCatalogCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Width = 260.0,
                Margin = new Thickness(0.0, 0.0, 12.0, 12.0),
                Padding = new Thickness(12.0, 12.0, 12.0, 12.0),
                BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0),
                CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0)
            };
            // GetResourceObservable resolves the key from the card's place in the tree and pushes
            // a new brush whenever that resource changes, so the border follows theme switches
            // without rebuilding the card.
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderDefault"));
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceCard"));

            var content = new StackPanel { Spacing = 6.0 };
            card.Child = content;

            // The star column gives the name whatever width is left after the three Auto columns.
            // Those hold, in order, the trust badge, the source badge and the category badge.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
            content.Children.Add(header);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 14.0,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The path is relative to the inherited DataContext, the catalog entry this card
            // represents.
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            header.Children.Add(nameText);

            var officialBadge = new Border
            {
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(4.0, 1.0, 4.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                Background = new ImmutableSolidColorBrush(522372446u),
                Child = new TextBlock
                {
                    Text = "official",
                    FontSize = 9.0,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(4279673674u)
                }
            };
            // The verified and community badges are also placed in column 1, so all three overlap
            // in one cell. Only their visibility bindings decide what shows there.
            Grid.SetColumn(officialBadge, 1);
            // Trust is passed through StringEqualsConverter with "official" as the parameter. The
            // converter's result drives IsVisible, so this badge tracks changes to Trust live.
            officialBadge.Bind(Visual.IsVisibleProperty, new Binding("Trust")
            {
                Converter = StringEqualsConverter.Instance,
                ConverterParameter = "official"
            });
            header.Children.Add(officialBadge);

            var verifiedBadge = new Border
            {
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(4.0, 1.0, 4.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                Background = new ImmutableSolidColorBrush(523993846u),
                Child = new TextBlock
                {
                    Text = "verified",
                    FontSize = 9.0,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(4280640491u)
                }
            };
            // This badge shares column 1 with the other trust badges. It is shown through the same
            // converter, with "verified" as the parameter.
            Grid.SetColumn(verifiedBadge, 1);
            verifiedBadge.Bind(Visual.IsVisibleProperty, new Binding("Trust")
            {
                Converter = StringEqualsConverter.Instance,
                ConverterParameter = "verified"
            });
            header.Children.Add(verifiedBadge);

            var communityBadge = new Border
            {
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(4.0, 1.0, 4.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                Background = new ImmutableSolidColorBrush(527135360u),
                Child = new TextBlock
                {
                    Text = "community",
                    FontSize = 9.0,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(4285231744u)
                }
            };
            // This is the third badge stacked in column 1. It is keyed on "community".
            Grid.SetColumn(communityBadge, 1);
            communityBadge.Bind(Visual.IsVisibleProperty, new Binding("Trust")
            {
                Converter = StringEqualsConverter.Instance,
                ConverterParameter = "community"
            });
            header.Children.Add(communityBadge);

            var pulseText = new TextBlock
            {
                FontSize = 9.0,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(4287837162u)
            };
            // The caption comes from a resource key rather than a literal, unlike the trust
            // badges. It updates when that resource changes.
            pulseText.Bind(TextBlock.TextProperty, pulseText.GetResourceObservable("Mcp_SourcePulse"));
            var pulseBadge = new Border
            {
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(4.0, 1.0, 4.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                Background = new ImmutableSolidColorBrush(531125751u),
                Child = pulseText
            };
            // Column 2 is shared with the bundled badge. Which one appears depends on the Source
            // value fed to the converter.
            Grid.SetColumn(pulseBadge, 2);
            // This compares Source, not Trust, against "pulsemcp", so a source badge and a trust
            // badge can show side by side.
            pulseBadge.Bind(Visual.IsVisibleProperty, new Binding("Source")
            {
                Converter = StringEqualsConverter.Instance,
                ConverterParameter = "pulsemcp"
            });
            header.Children.Add(pulseBadge);

            var bundledText = new TextBlock
            {
                FontSize = 9.0,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(4282865001u)
            };
            bundledText.Bind(TextBlock.TextProperty, bundledText.GetResourceObservable("Mcp_SourceBundled"));
            var bundledBadge = new Border
            {
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(4.0, 1.0, 4.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                Background = new ImmutableSolidColorBrush(529834936u),
                Child = bundledText
            };
            // This overlaps the pulse badge in column 2 and is keyed on the Source value
            // "bundled".
            Grid.SetColumn(bundledBadge, 2);
            bundledBadge.Bind(Visual.IsVisibleProperty, new Binding("Source")
            {
                Converter = StringEqualsConverter.Instance,
                ConverterParameter = "bundled"
            });
            header.Children.Add(bundledBadge);

            var categoryText = new TextBlock { FontSize = 10.0 };
            categoryText.Bind(TextBlock.TextProperty, new Binding("Category"));
            // Only the foreground and the badge background below come from resources. The category
            // text itself is bound data.
            categoryText.Bind(TextBlock.ForegroundProperty, categoryText.GetResourceObservable("AccentBlue"));
            var categoryBadge = new Border
            {
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(4.0, 1.0, 4.0, 1.0),
                Margin = new Thickness(4.0, 0.0, 0.0, 0.0),
                Child = categoryText
            };
            // The category badge sits in the last Auto column, so it stays at the right edge of
            // the header beside any visible trust and source badges.
            Grid.SetColumn(categoryBadge, 3);
            categoryBadge.Bind(Border.BackgroundProperty, categoryBadge.GetResourceObservable("AccentBlueSubtle"));
            header.Children.Add(categoryBadge);

            // The fixed height of 56 keeps every card the same height whatever the description
            // length, which keeps the cards aligned when they are laid out side by side.
            var descriptionText = new TextBlock
            {
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap,
                Height = 56.0
            };
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextSecondary"));
            content.Children.Add(descriptionText);

            var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            content.Children.Add(footer);

            // The publisher sits in the star column with ellipsis trimming, so a long name is cut
            // short instead of pushing the button out of the footer.
            var publisherText = new TextBlock
            {
                FontSize = 11.0,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            publisherText.Bind(TextBlock.TextProperty, new Binding("Publisher"));
            publisherText.Bind(TextBlock.ForegroundProperty, publisherText.GetResourceObservable("TextMuted"));
            footer.Children.Add(publisherText);

            var configureButton = new Button
            {
                Padding = new Thickness(10.0, 4.0, 10.0, 4.0)
            };
            Grid.SetColumn(configureButton, 1);
            configureButton.Classes.Add("SyneniaSecondary");
            configureButton.Bind(ContentControl.ContentProperty, configureButton.GetResourceObservable("Mcp_CatalogConfigure"));
            // The card's own DataContext is the entry, so the command is looked up from the
            // nearest ItemsControl ancestor's DataContext through McpCatalog.SelectCommand.
            // FallbackValue null leaves Command empty while that path cannot be resolved.
            configureButton.Bind(Button.CommandProperty, new Binding("DataContext.McpCatalog.SelectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                },
                FallbackValue = null
            });
            // An empty Binding targets the DataContext itself, so the command receives the whole
            // catalog entry as its parameter.
            configureButton.Bind(Button.CommandParameterProperty, new Binding());
            footer.Children.Add(configureButton);

            // The root Border is returned as object for the template machinery that calls this
            // builder.
            return card;
        }
    }
}
