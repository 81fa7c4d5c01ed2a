using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views {

    public partial class MainWindow : Window {

        private partial class ItemTemplates {

            /// <summary>
            /// Builds one onboarding card for a CLI tool. The card's DataContext is the item, which
            /// must expose Name, IsRecommended, IsInstalled, StatusLabel, Description and
            /// InstallCommand. The window's DataContext must expose Onboarding with
            /// CopyInstallCommandCommand and OpenDocsCommand.
            /// </summary>
            public static object BuildOnboardingCliToolCard(IServiceProvider serviceProvider) {
                var card = new Border {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(18, 14, 18, 14)
                };
                // Colours are dynamic resources, so the card follows a theme switch at runtime
                // instead of keeping the brushes it was built with.
                card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CardBackground"));
                card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));

                var content = new StackPanel { Spacing = 10 };
                card.Child = content;

                // Header: name with recommended tag, status badges on the right
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                // The "*" column gives the title all remaining width. The "Auto" column keeps the
                // status badge at its own size on the right, so a long name cannot push the badge
                // away.
                content.Children.Add(header);

                var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                header.Children.Add(titleRow);

                var nameText = new TextBlock {
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                titleRow.Children.Add(nameText);

                var recommendedTag = new Border {
                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                    Padding = new Thickness(6, 1, 6, 1),
                    VerticalAlignment = VerticalAlignment.Center
                };
                recommendedTag.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBlueLighter"));
                // The tag is shown only for recommended tools.
                recommendedTag.Bind(Visual.IsVisibleProperty, new Binding("IsRecommended"));
                titleRow.Children.Add(recommendedTag);

                var recommendedText = new TextBlock {
                    FontSize = 9,
                    FontWeight = FontWeight.SemiBold
                };
                // The tag text is a dynamic resource rather than a binding, so it changes whenever
                // that resource is replaced.
                recommendedText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Onb_Cli_Recommended"));
                recommendedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
                recommendedTag.Child = recommendedText;

                // A plain Panel draws both badges in the same spot. Exactly one is visible at a
                // time because one binds IsInstalled and the other binds !IsInstalled.
                var statusPanel = new Panel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(statusPanel, 1);
                header.Children.Add(statusPanel);

                // Installed badge
                var installedBadge = new Border {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(8, 2, 8, 2)
                };
                installedBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SuccessGreenLight"));
                installedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));
                statusPanel.Children.Add(installedBadge);

                var installedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                installedBadge.Child = installedRow;

                var installedIcon = new MaterialIcon {
                    Kind = MaterialIconKind.Check,
                    Width = 11,
                    Height = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // MaterialIcon takes its colour from the templated Foreground property, which is
                // why this property is bound and not a TextBlock one.
                installedIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SuccessGreen"));
                installedRow.Children.Add(installedIcon);

                var installedText = new TextBlock {
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Both badges bind the same StatusLabel. Only the icon and colours differ, so the
                // label text itself must describe the current state.
                installedText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
                installedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SuccessText"));
                installedRow.Children.Add(installedText);

                // Not installed badge
                var missingBadge = new Border {
                    CornerRadius = new CornerRadius(10, 10, 10, 10),
                    Padding = new Thickness(8, 2, 8, 2)
                };
                missingBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("WarningAmberLight"));
                missingBadge.Bind(Visual.IsVisibleProperty, new Binding("!IsInstalled"));
                statusPanel.Children.Add(missingBadge);

                var missingRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                missingBadge.Child = missingRow;

                var missingIcon = new MaterialIcon {
                    Kind = MaterialIconKind.AlertCircleOutline,
                    Width = 11,
                    Height = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                missingIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("WarningAmber"));
                missingRow.Children.Add(missingIcon);

                var missingText = new TextBlock {
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                missingText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
                missingText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningAmber"));
                missingRow.Children.Add(missingText);

                // Description
                var descriptionText = new TextBlock {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
                descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
                content.Children.Add(descriptionText);

                // Install instructions, shown only while not installed
                var installSection = new StackPanel { Spacing = 8 };
                // The "!" in the path negates the bool. The command block and both buttons
                // disappear together once the tool is installed.
                installSection.Bind(Visual.IsVisibleProperty, new Binding("!IsInstalled"));
                content.Children.Add(installSection);

                var commandBlock = new Border {
                    CornerRadius = new CornerRadius(6, 6, 6, 6),
                    Padding = new Thickness(10, 8, 10, 8)
                };
                commandBlock.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CodeBlockBackground"));
                installSection.Children.Add(commandBlock);

                // Fonts are tried in order, so a machine without Menlo uses Consolas, then any
                // monospace font.
                var commandText = new TextBlock {
                    FontFamily = new FontFamily("Menlo, Consolas, monospace"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                commandText.Bind(TextBlock.TextProperty, new Binding("InstallCommand"));
                commandText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("CodeBlockForeground"));
                commandBlock.Child = commandText;

                var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                installSection.Children.Add(buttonRow);

                var copyButton = new Button { Padding = new Thickness(10, 4, 10, 4) };
                // The style class must match a style defined elsewhere in the app. An unknown
                // class name leaves the button with default styling.
                copyButton.Classes.Add("SyneniaSecondary");
                // The commands live on the window's view model, not on the item. The binding
                // therefore climbs to the nearest Window and reads DataContext.Onboarding from
                // there.
                copyButton.Bind(Button.CommandProperty, new Binding("DataContext.Onboarding.CopyInstallCommandCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                // An empty Binding passes the card's item itself, so the command knows which
                // tool's install command to copy.
                copyButton.Bind(Button.CommandParameterProperty, new Binding());
                buttonRow.Children.Add(copyButton);

                var copyContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                copyButton.Content = copyContent;

                var copyIcon = new MaterialIcon {
                    Kind = MaterialIconKind.ContentCopy,
                    Width = 11,
                    Height = 11
                };
                copyContent.Children.Add(copyIcon);

                var copyText = new TextBlock { FontSize = 11 };
                copyText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Onb_Cli_CopyCmd"));
                copyContent.Children.Add(copyText);

                var docsButton = new Button { Padding = new Thickness(10, 4, 10, 4) };
                docsButton.Classes.Add("SyneniaGhost");
                docsButton.Bind(Button.CommandProperty, new Binding("DataContext.Onboarding.OpenDocsCommand") {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
                });
                // Passes the item itself so the command opens the docs for this tool.
                docsButton.Bind(Button.CommandParameterProperty, new Binding());
                buttonRow.Children.Add(docsButton);

                var docsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
                docsButton.Content = docsContent;

                var docsIcon = new MaterialIcon {
                    Kind = MaterialIconKind.OpenInNew,
                    Width = 11,
                    Height = 11
                };
                docsIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
                docsContent.Children.Add(docsIcon);

                var docsText = new TextBlock { FontSize = 11 };
                docsText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Onb_Cli_Docs"));
                docsText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
                docsContent.Children.Add(docsText);

                return card;
            }
        }
    }
}
