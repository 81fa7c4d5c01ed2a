/*
 * Builds, in code, the visual for one email index account in a list: a bordered card whose text
 * and error state bind to the item's data context, while brushes and label text come from resource
 * lookups. The card's grid puts a name, identifier and re-index button in row 0, a statistics
 * strip in row 1 and an error strip in row 2 that shows only while HasError is true. The button
 * takes its command from the enclosing ItemsControl's data context and gets the card's own item as
 * its parameter. Two local helpers build the label and value pairs of the statistics strip.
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

public partial class SettingsPage
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Each call returns a new control tree, so each list item gets its own card;
        /// serviceProvider is not read anywhere in this body.
        /// </summary>
        public static object BuildEmailRagAccountCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(12, 12, 12, 12),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Binding to resource observables rather than reading the resource once lets the
            // brushes follow later changes to these resources.
            card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceHover"));
            card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderDefault"));

            // The star column takes the leftover width for the header and stats, while the Auto
            // column is only as wide as the button.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            card.Child = layout;

            // Account name and identifier
            var header = new StackPanel { Spacing = 2 };
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            layout.Children.Add(header);

            var displayName = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            header.Children.Add(displayName);

            var accountId = new TextBlock
            {
                FontSize = 11,
                FontFamily = new FontFamily("ui-monospace, SF Mono, Menlo, monospace")
            };
            accountId.Bind(TextBlock.ForegroundProperty, accountId.GetResourceObservable("TextMuted"));
            accountId.Bind(TextBlock.TextProperty, new Binding("AccountId"));
            header.Children.Add(accountId);

            // Re-index button
            var reindexButton = new Button();
            Grid.SetRow(reindexButton, 0);
            Grid.SetColumn(reindexButton, 1);
            reindexButton.Classes.Add("SyneniaGhost");
            // This card's DataContext is the account item, so the path climbs to the nearest
            // ItemsControl ancestor and reads the command from that control's DataContext;
            // resolved against the item instead, the path would find no command.
            reindexButton.Bind(Button.CommandProperty, new Binding("DataContext.ReindexAccountCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A Binding with no path yields the DataContext itself, so the command receives this
            // card's account object.
            reindexButton.Bind(Button.CommandParameterProperty, new Binding());
            reindexButton.Bind(ContentControl.ContentProperty, reindexButton.GetResourceObservable("EmailRag_Reindex"));
            layout.Children.Add(reindexButton);

            // Index statistics
            var stats = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto,*"),
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(stats, 1);
            Grid.SetColumnSpan(stats, 2);
            layout.Children.Add(stats);

            // Values in columns 1 and 3 get a right margin of 12 to separate them from the next
            // label; the value in column 5 passes 0 because no column follows it.
            stats.Children.Add(StatLabel(0, "EmailRag_Messages"));
            stats.Children.Add(StatValue(1, "MessageCount", 12));
            stats.Children.Add(StatLabel(2, "EmailRag_LastSynced"));
            stats.Children.Add(StatValue(3, "LastSynced", 12));
            stats.Children.Add(StatLabel(4, "EmailRag_UpToDate"));
            stats.Children.Add(StatValue(5, "UpToDate", 0));

            // Error box
            var errorBox = new Border
            {
                Background = new ImmutableSolidColorBrush(0x1FEF4444u),
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(errorBox, 2);
            Grid.SetColumnSpan(errorBox, 2);
            // Row 2 is Auto height, so while HasError is false the hidden box takes no vertical
            // space.
            errorBox.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            layout.Children.Add(errorBox);

            var errorRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            errorBox.Child = errorRow;

            errorRow.Children.Add(new MaterialIcon
            {
                Kind = (MaterialIconKind)193,
                Width = 14,
                Height = 14,
                Foreground = new ImmutableSolidColorBrush(0xFFDC2626u)
            });

            var errorText = new TextBlock
            {
                FontSize = 11,
                Foreground = new ImmutableSolidColorBrush(0xFFDC2626u),
                TextWrapping = TextWrapping.Wrap
            };
            errorText.Bind(TextBlock.TextProperty, new Binding("LastError"));
            errorRow.Children.Add(errorText);

            return card;

            // Label text and tooltip both come from resources, and the tooltip key is the label
            // key plus "_Tip", so "EmailRag_Messages" reads its tip from "EmailRag_Messages_Tip".
            static TextBlock StatLabel(int column, string resourceKey)
            {
                var label = new TextBlock
                {
                    FontSize = 11,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                Grid.SetColumn(label, column);
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMuted"));
                label.Bind(TextBlock.TextProperty, label.GetResourceObservable(resourceKey));
                label.Bind(ToolTip.TipProperty, label.GetResourceObservable(resourceKey + "_Tip"));
                return label;
            }

            // Unlike the labels, value text comes from a binding path on the account item, not
            // from a resource key.
            static TextBlock StatValue(int column, string path, double rightMargin)
            {
                var value = new TextBlock { FontSize = 11 };
                // A right margin of 0 or less leaves the TextBlock's own margin in place instead
                // of setting a new one.
                if (rightMargin > 0)
                {
                    value.Margin = new Thickness(0, 0, rightMargin, 0);
                }
                Grid.SetColumn(value, column);
                value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("TextSecondary"));
                value.Bind(TextBlock.TextProperty, new Binding(path));
                return value;
            }
        }
    }
}
