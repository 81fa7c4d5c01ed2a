#pragma warning disable 1591

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages {
    
    /// <summary>
    /// BridgeConnectionsPage
    /// </summary>
    public partial class BridgeConnectionsPage : UserControl {
        private partial class ItemTemplates {
            /// <summary>
            /// Builds the card for one bridge connection entirely in code. Every plain Binding
            /// below has no explicit source, so it resolves against the card's DataContext, which
            /// is the connection item being templated. The page's view model is reached only
            /// through the RelativeSource bindings on the buttons.
            /// </summary>
            public static object BuildConnectionCard(IServiceProvider param) {
                var card = new Border();
                card.Classes.Add("SyneniaCard");
                // Margin sits only on the right and bottom, so neighbouring cards are separated by
                // 12 without an extra offset on the leading edges.
                card.Margin = new Thickness(0, 0, 12, 12);
                card.Padding = new Thickness(20, 20, 20, 20);
                // The fixed width is what lets the ellipsis trimming below take effect. With 20 of
                // padding on each side, the content is 380 − 40 = 340 wide.
                card.Width = 380D;

                var content = new StackPanel { Spacing = 12D };
                card.Child = content;

                var headerGrid = new Grid();
                content.Children.Add(headerGrid);

                var titlePanel = new StackPanel { Spacing = 2D };
                headerGrid.Children.Add(titlePanel);

                var nameText = new TextBlock { FontSize = 16D, FontWeight = FontWeight.SemiBold };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                // DynamicResourceExtension looks the brush up at runtime and re-applies it when
                // the resource changes, for example on a theme switch. A StaticResource would
                // freeze the brush when the card is built.
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                titlePanel.Children.Add(nameText);

                var descriptionText = new TextBlock
                {
                    FontSize = 12D,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                };
                descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
                descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                // This binding and the one on noDescriptionText use the same path with opposite
                // converters, so exactly one of the two lines is visible. Null and empty string
                // both count as having no description.
                descriptionText.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = StringConverters.IsNotNullOrEmpty });
                titlePanel.Children.Add(descriptionText);

                var noDescriptionText = new TextBlock { FontSize = 12D };
                // This text also comes from a dynamic resource rather than the item, so it follows
                // changes to the resource dictionary.
                noDescriptionText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_NoDescription"));
                noDescriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                noDescriptionText.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = StringConverters.IsNullOrEmpty });
                titlePanel.Children.Add(noDescriptionText);

                var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8D };
                content.Children.Add(statusRow);

                var statusLabel = new TextBlock { FontSize = 12D };
                statusLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_Status"));
                statusLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                statusRow.Children.Add(statusLabel);

                var activeBadge = new Border
                {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(8, 3, 8, 3),
                };
                activeBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBlueSubtle"));
                statusRow.Children.Add(activeBadge);

                var activeText = new TextBlock { FontSize = 11D, FontWeight = FontWeight.SemiBold };
                activeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
                activeText.Bind(TextBlock.TextProperty, new MultiBinding
                {
                    StringFormat = "",
                    Bindings =
                    {
                        new Binding("IsActive"),
                    },
                });
                activeBadge.Child = activeText;

                var readOnlyBadge = new Border
                {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(8, 3, 8, 3),
                };
                readOnlyBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceSubtle"));
                // ReadOnly goes straight into IsVisible with no converter, so the item property
                // must be a bool for the badge to show.
                readOnlyBadge.Bind(Visual.IsVisibleProperty, new Binding("ReadOnly"));
                statusRow.Children.Add(readOnlyBadge);

                var readOnlyText = new TextBlock { FontSize = 11D };
                readOnlyText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_ReadOnly"));
                readOnlyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                readOnlyBadge.Child = readOnlyText;

                var agentStatusText = new TextBlock { FontSize = 12D, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                agentStatusText.Bind(TextBlock.TextProperty, new Binding("AgentStatus"));
                agentStatusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                statusRow.Children.Add(agentStatusText);

                var clientIdPanel = new StackPanel { Spacing = 2D };
                content.Children.Add(clientIdPanel);

                var clientIdLabel = new TextBlock { Text = "Client ID", FontSize = 11D };
                clientIdLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                clientIdPanel.Children.Add(clientIdLabel);

                var clientIdBox = new Border
                {
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                    Padding = new Thickness(8, 4, 8, 4),
                };
                clientIdBox.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceSubtle"));
                clientIdPanel.Children.Add(clientIdBox);

                var clientIdText = new TextBlock
                {
                    FontSize = 11D,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontFamily = new FontFamily("Cascadia Mono,Consolas,monospace"),
                };
                clientIdText.Bind(TextBlock.TextProperty, new Binding("ClientId"));
                clientIdText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                clientIdBox.Child = clientIdText;

                var statsBorder = new Border
                {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 8, 0, 0),
                };
                statsBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));
                content.Children.Add(statsBorder);

                // The two star columns split the available width evenly. At 340 of content width,
                // each column gets 170.
                var statsGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    },
                };
                statsBorder.Child = statsGrid;

                var totalPanel = new StackPanel { Spacing = 2D };
                // Setting column 0 explicitly matches the default, but it keeps the two stat
                // panels symmetric with the SetColumn(…, 1) call below.
                Grid.SetColumn(totalPanel, 0);
                statsGrid.Children.Add(totalPanel);

                var totalLabel = new TextBlock { FontSize = 11D };
                totalLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_TotalQueries"));
                totalLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                totalPanel.Children.Add(totalLabel);

                var totalValue = new TextBlock { FontSize = 13D, FontWeight = FontWeight.SemiBold };
                totalValue.Bind(TextBlock.TextProperty, new Binding("TotalQueries"));
                totalValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                totalPanel.Children.Add(totalValue);

                var failedPanel = new StackPanel { Spacing = 2D };
                Grid.SetColumn(failedPanel, 1);
                statsGrid.Children.Add(failedPanel);

                var failedLabel = new TextBlock { FontSize = 11D };
                failedLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_Failed"));
                failedLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                failedPanel.Children.Add(failedLabel);

                var failedValue = new TextBlock { FontSize = 13D, FontWeight = FontWeight.SemiBold };
                failedValue.Bind(TextBlock.TextProperty, new Binding("FailedQueries"));
                failedValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                failedPanel.Children.Add(failedValue);

                var agentBorder = new Border
                {
                    Padding = new Thickness(8, 6, 8, 6),
                    CornerRadius = new CornerRadius(6, 6, 6, 6),
                    Margin = new Thickness(0, 4, 0, 0),
                };
                agentBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceSubtle"));
                content.Children.Add(agentBorder);

                var agentRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8D };
                agentBorder.Child = agentRow;

                var agentIcon = new MaterialIcon
                {
                    Kind = MaterialIconKind.ArrowUpBoldCircle,
                    Width = 16D,
                    Height = 16D,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The icon's colour is set from a resource here rather than inherited from the
                // surrounding text foreground.
                agentIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
                agentRow.Children.Add(agentIcon);

                var agentLabel = new TextBlock { FontSize = 12D, VerticalAlignment = VerticalAlignment.Center };
                agentLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_LocalAgent"));
                agentLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                agentRow.Children.Add(agentLabel);

                var startAgentButton = new Button { Padding = new Thickness(10, 4, 10, 4) };
                // Appearance comes from the style class. This button and the stop button differ
                // only in class, icon, resource text and command.
                startAgentButton.Classes.Add("SyneniaPrimary");
                // The card's own DataContext is the connection item, so the command has to come
                // from the page. FindAncestor with AncestorType UserControl stops at the nearest
                // UserControl above the card. If the card were ever hosted inside another
                // UserControl, that one's DataContext would be searched for the command instead,
                // and the binding would fail silently.
                startAgentButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenAgentConfigForConnectionCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                // An empty Binding() yields the card's DataContext itself. This hands the
                // connection item to the page command as its parameter, which is how one shared
                // command knows which card was clicked. Every button below follows this same pair
                // of Command and CommandParameter bindings.
                startAgentButton.Bind(Button.CommandParameterProperty, new Binding());
                agentRow.Children.Add(startAgentButton);

                var startAgentContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4D };
                // Button content is a horizontal icon-plus-text panel. The 4 spacing keeps the
                // 12-pixel icon close to the label.
                startAgentButton.Content = startAgentContent;
                startAgentContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Plus, Width = 12D, Height = 12D });
                var startAgentText = new TextBlock { FontSize = 11D, VerticalAlignment = VerticalAlignment.Center };
                startAgentText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_StartAgent"));
                startAgentContent.Children.Add(startAgentText);

                var stopAgentButton = new Button { Padding = new Thickness(10, 4, 10, 4) };
                stopAgentButton.Classes.Add("SyneniaDanger");
                stopAgentButton.Bind(Button.CommandProperty, new Binding("DataContext.StopAgentForConnectionCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                stopAgentButton.Bind(Button.CommandParameterProperty, new Binding());
                agentRow.Children.Add(stopAgentButton);

                var stopAgentContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4D };
                stopAgentButton.Content = stopAgentContent;
                stopAgentContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Stop, Width = 12D, Height = 12D });
                var stopAgentText = new TextBlock { FontSize = 11D, VerticalAlignment = VerticalAlignment.Center };
                stopAgentText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Bridge_StopAgent"));
                stopAgentContent.Children.Add(stopAgentText);

                // Action buttons are added in order, and a horizontal StackPanel lays them out
                // left to right in that same order. Reordering the Add calls reorders the buttons.
                var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4D };
                content.Children.Add(actionsRow);

                var testButton = new Button();
                testButton.Classes.Add("SyneniaSecondary");
                // Tooltips use dynamic resources, so they follow resource changes like the other
                // resource-bound texts.
                testButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Bridge_TestConnection"));
                testButton.Bind(Button.CommandProperty, new Binding("DataContext.TestConnectionCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                testButton.Bind(Button.CommandParameterProperty, new Binding());
                actionsRow.Children.Add(testButton);

                var testContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4D };
                testButton.Content = testContent;
                testContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.NetworkOutline, Width = 14D, Height = 14D });
                testContent.Children.Add(new TextBlock { Text = "Test", FontSize = 12D, VerticalAlignment = VerticalAlignment.Center });

                var configButton = new Button();
                configButton.Classes.Add("SyneniaSecondary");
                configButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Bridge_DownloadConfig"));
                configButton.Bind(Button.CommandProperty, new Binding("DataContext.DownloadConfigCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                configButton.Bind(Button.CommandParameterProperty, new Binding());
                actionsRow.Children.Add(configButton);

                var configContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4D };
                configButton.Content = configContent;
                configContent.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Download, Width = 14D, Height = 14D });
                configContent.Children.Add(new TextBlock { Text = "Config", FontSize = 12D, VerticalAlignment = VerticalAlignment.Center });

                var detailsButton = new Button();
                // The SyneniaIcon buttons carry only an icon, so their tooltip is the only text
                // describing the action.
                detailsButton.Classes.Add("SyneniaIcon");
                detailsButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Bridge_Details"));
                detailsButton.Bind(Button.CommandProperty, new Binding("DataContext.ShowDetailsCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                detailsButton.Bind(Button.CommandParameterProperty, new Binding());
                detailsButton.Content = new MaterialIcon { Kind = MaterialIconKind.InformationOutline, Width = 16D, Height = 16D };
                actionsRow.Children.Add(detailsButton);

                var queryLogsButton = new Button();
                queryLogsButton.Classes.Add("SyneniaIcon");
                queryLogsButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Common_QueryLogs"));
                queryLogsButton.Bind(Button.CommandProperty, new Binding("DataContext.ShowQueryLogsCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                queryLogsButton.Bind(Button.CommandParameterProperty, new Binding());
                queryLogsButton.Content = new MaterialIcon { Kind = MaterialIconKind.ReceiptOutline, Width = 16D, Height = 16D };
                actionsRow.Children.Add(queryLogsButton);

                var editButton = new Button();
                editButton.Classes.Add("SyneniaIcon");
                editButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Common_Edit"));
                editButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenEditDialogCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                editButton.Bind(Button.CommandParameterProperty, new Binding());
                editButton.Content = new MaterialIcon { Kind = MaterialIconKind.PencilOutline, Width = 16D, Height = 16D };
                actionsRow.Children.Add(editButton);

                var regenerateKeysButton = new Button();
                regenerateKeysButton.Classes.Add("SyneniaIcon");
                regenerateKeysButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Bridge_RegenerateKeys"));
                regenerateKeysButton.Bind(Button.CommandProperty, new Binding("DataContext.RegenerateKeysCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                regenerateKeysButton.Bind(Button.CommandParameterProperty, new Binding());
                regenerateKeysButton.Content = new MaterialIcon { Kind = MaterialIconKind.KeyOutline, Width = 16D, Height = 16D };
                actionsRow.Children.Add(regenerateKeysButton);

                var deleteButton = new Button();
                deleteButton.Classes.Add("SyneniaIcon");
                deleteButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Common_Delete"));
                // DeleteConnectionCommand receives the connection item through the empty Binding
                // on the next line, like the other actions.
                deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteConnectionCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                deleteButton.Bind(Button.CommandParameterProperty, new Binding());
                var deleteIcon = new MaterialIcon { Kind = MaterialIconKind.DeleteOutline, Width = 16D, Height = 16D };
                // Setting the icon's foreground directly gives the delete action the danger
                // colour, while the button keeps the same icon class as its neighbours.
                deleteIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("StatusDanger"));
                deleteButton.Content = deleteIcon;
                actionsRow.Children.Add(deleteButton);

                // The Border is returned as object because the template factory's signature
                // expects object. Callers get the whole card tree rooted at this Border.
                return card;
            }
        }
    }
}
