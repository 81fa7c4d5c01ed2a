/*
 * Builds in code the visual tree for one process entry in a list: a card whose grid puts the
 * item's text on the left and four icon buttons on the right. Text comes from bindings to the
 * item's data context. Brushes and tooltips are looked up as resources through BindResource, so
 * they follow later resource changes. Each button binds its command on the view model of the
 * enclosing ItemsControl and passes the item itself as the command parameter.
 */
namespace Synenia.App.Avalonia.Views.Pages
{
    using System;
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Data;
    using global::Avalonia.Data.Converters;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;
    using global::Material.Icons;
    using global::Material.Icons.Avalonia;

    public partial class ProcessesPage : UserControl
    {
        private partial class ItemTemplates
        {
            public static object BuildProcessCard(IServiceProvider provider)
            {
                var card = new Border();
                card.Classes.Add("SyneniaCard");

                // "*,Auto" gives the buttons only the width they need and the info column the
                // rest, so a long description is trimmed with an ellipsis instead of pushing the
                // buttons out of the card.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                card.Child = grid;

                var infoPanel = new StackPanel { Spacing = 6 };
                Grid.SetColumn(infoPanel, 0);
                grid.Children.Add(infoPanel);

                var nameText = new TextBlock
                {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimary");
                infoPanel.Children.Add(nameText);

                var descriptionText = new TextBlock
                {
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
                BindResource(descriptionText, TextBlock.ForegroundProperty, "TextSecondary");
                // The description is hidden when it is null or empty, so a process without one
                // leaves no blank text row in the info panel.
                descriptionText.Bind(Visual.IsVisibleProperty, new Binding("Description")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                infoPanel.Children.Add(descriptionText);

                var metaPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 16
                };
                infoPanel.Children.Add(metaPanel);

                // The path may go through a nested property: for a process with 3 steps,
                // "Steps.Count" yields 3, which is formatted into the entry's text.
                metaPanel.Children.Add(CreateMetaEntry(MaterialIconKind.CheckCircleOutline, "{0} Schritte", "Steps.Count"));
                metaPanel.Children.Add(CreateMetaEntry(MaterialIconKind.PlayOutline, "{0}x executed", "ExecutionCount"));

                var actionPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(actionPanel, 1);
                grid.Children.Add(actionPanel);

                actionPanel.Children.Add(CreateActionButton("Processes_Replay", "ReplayProcessCommand", CreateIcon(MaterialIconKind.PlayOutline, 18, "SuccessGreen")));
                actionPanel.Children.Add(CreateActionButton("Processes_Edit", "OpenEditDialogCommand", CreateIcon(MaterialIconKind.SquareEditOutline, 18, null)));
                actionPanel.Children.Add(CreateActionButton("Processes_FlowView", "OpenFlowViewCommand", CreateIcon(MaterialIconKind.FitToPageOutline, 18, null)));
                actionPanel.Children.Add(CreateActionButton("Processes_Delete", "DeleteProcessCommand", CreateIcon(MaterialIconKind.DeleteOutline, 18, "DangerRed")));

                return card;
            }

            /// <summary>
            /// Returns a small icon and text pair for the meta row; both are drawn with the
            /// "TextMuted" resource brush.
            /// </summary>
            private static StackPanel CreateMetaEntry(MaterialIconKind kind, string format, string path)
            {
                var entry = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4
                };

                entry.Children.Add(CreateIcon(kind, 14, "TextMuted"));

                var text = new TextBlock { FontSize = 12 };
                BindResource(text, TextBlock.ForegroundProperty, "TextMuted");
                // StringFormat is applied through a MultiBinding with a single child binding; with
                // ExecutionCount 5 and "{0}x executed" the text reads "5x executed".
                text.Bind(TextBlock.TextProperty, new MultiBinding
                {
                    StringFormat = format,
                    Bindings = { new Binding(path) }
                });
                entry.Children.Add(text);

                return entry;
            }

            private static MaterialIcon CreateIcon(MaterialIconKind kind, double size, string brushKey)
            {
                var icon = new MaterialIcon
                {
                    Kind = kind,
                    Width = size,
                    Height = size
                };

                // With a null key no foreground is bound, so the icon keeps whatever foreground it
                // inherits or gets from styles.
                if (brushKey != null)
                {
                    BindResource(icon, MaterialIcon.ForegroundProperty, brushKey);
                }

                return icon;
            }

            private static Button CreateActionButton(string toolTipKey, string commandName, MaterialIcon icon)
            {
                var button = new Button
                {
                    Padding = new Thickness(8)
                };
                button.Classes.Add("SyneniaSecondary");
                // The tooltip key is resolved as a resource, so the shown text is whatever that
                // resource holds.
                BindResource(button, ToolTip.TipProperty, toolTipKey);
                // The button's own DataContext is the process item, so the command is looked up on
                // the DataContext of the nearest ItemsControl ancestor, e.g.
                // "DataContext.DeleteProcessCommand". Renaming that view model property breaks
                // only this string path, not compilation.
                button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // A Binding with no path binds to the DataContext itself, so each command receives
                // the process item of its card.
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Content = icon;
                return button;
            }

            private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
            {
                // GetResourceObservable supplies the resource value and pushes new values when the
                // resource changes, so the bound property is updated without rebuilding the card.
                target.Bind(property, target.GetResourceObservable(key));
            }
        }
    }
}
