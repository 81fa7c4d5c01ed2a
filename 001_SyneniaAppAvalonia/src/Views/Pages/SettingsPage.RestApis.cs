/*
 * Builds the visual trees for the settings page's item templates in code: a row for a REST API
 * entry, a removable chip for an allowed domain, and wrap panels to lay items out. Each builder
 * returns a new control tree. Its text and visibility come from bindings on the item that becomes
 * its DataContext, and its colors come from theme resources looked up on the control itself. The
 * chip's remove button reaches past its item to a command on the enclosing UserControl's data
 * context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

#nullable disable
namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        private partial class ItemTemplates
        {
            /// <summary>
            /// Returns a two-line row. The first line is a header grid holding the API name and an
            /// ON badge; the second is a muted monospace line showing the method and base URL. None
            /// of the bindings has a source, so they resolve against whatever item becomes the
            /// row's DataContext.
            /// </summary>
            public static object BuildRestApiRow(IServiceProvider serviceProvider)
            {
                var root = new StackPanel
                {
                    Spacing = 2d,
                    Margin = new Thickness(2d, 4d, 2d, 4d)
                };

                // The star column takes all the width the badge leaves over, so a long name is
                // trimmed with an ellipsis rather than pushing the badge out.
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(1d, GridUnitType.Star),
                        new ColumnDefinition(GridLength.Auto)
                    }
                };
                root.Children.Add(header);

                var nameText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13d,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                header.Children.Add(nameText);

                var enabledBadge = new Border
                {
                    CornerRadius = new CornerRadius(3d),
                    Padding = new Thickness(4d, 1d, 4d, 1d)
                };
                Grid.SetColumn(enabledBadge, 1);
                // A resource observable keeps the badge background in step with the resource if it
                // changes, instead of reading it once.
                enabledBadge.Bind(Border.BackgroundProperty, enabledBadge.GetResourceObservable("SurfaceHover"));
                // The badge is hidden whenever the item's Enabled value is false.
                enabledBadge.Bind(Visual.IsVisibleProperty, new Binding("Enabled"));
                enabledBadge.Child = new TextBlock
                {
                    Text = "ON",
                    FontSize = 9d,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(0xFF16A34Au)
                };
                header.Children.Add(enabledBadge);

                var detailsText = new TextBlock
                {
                    FontSize = 11d,
                    FontFamily = new FontFamily("ui-monospace, SF Mono, Menlo, monospace"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                detailsText.Bind(TextBlock.ForegroundProperty, detailsText.GetResourceObservable("TextMuted"));

                // The method and the base URL are separate runs in one TextBlock, so both sit on a
                // single line that is trimmed as a whole. The three inlines added between them
                // supply the spacing.
                var methodRun = new Run();
                methodRun.Bind(Run.TextProperty, new Binding("Method"));
                detailsText.Inlines.Add(methodRun);
                detailsText.Inlines.Add(" ");
                detailsText.Inlines.Add(new Run { Text = " " });
                detailsText.Inlines.Add(" ");

                var baseUrlRun = new Run();
                baseUrlRun.Bind(Run.TextProperty, new Binding("BaseUrl"));
                detailsText.Inlines.Add(baseUrlRun);

                root.Children.Add(detailsText);
                return root;
            }

            /// <summary>
            /// Returns a new panel on every call, so each items host gets its own instance.
            /// </summary>
            public static object BuildWrapPanel(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            /// <summary>
            /// Builds a rounded chip for one allowed domain. The item bound here is the domain
            /// value itself, not an object with properties.
            /// </summary>
            public static object BuildAllowedDomainChip(IServiceProvider serviceProvider)
            {
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(12d),
                    Padding = new Thickness(8d, 3d, 8d, 3d),
                    Margin = new Thickness(0d, 0d, 6d, 6d)
                };
                chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("AccentBlueSubtle"));

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d
                };
                chip.Child = content;

                var domainText = new TextBlock
                {
                    FontSize = 11d,
                    FontWeight = FontWeight.SemiBold
                };
                // An empty-path binding shows the DataContext itself as the text.
                domainText.Bind(TextBlock.TextProperty, new Binding());
                domainText.Bind(TextBlock.ForegroundProperty, domainText.GetResourceObservable("AccentBlue"));
                content.Children.Add(domainText);

                var removeButton = new Button
                {
                    Width = 16d,
                    Height = 16d,
                    Padding = new Thickness(0d)
                };
                removeButton.Classes.Add("SyneniaIcon");
                // Inside the chip the DataContext is only the domain, so the command is found by
                // walking up to the nearest ancestor UserControl and following its DataContext
                // through SandboxSettings.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.SandboxSettings.RemoveAllowedDomainCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // Passes the chip's own domain as the parameter, so the command knows which entry
                // to remove.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                removeButton.Content = new MaterialIcon
                {
                    Kind = MaterialIconKind.Close,
                    Width = 10d,
                    Height = 10d
                };
                content.Children.Add(removeButton);

                return chip;
            }

            /// <summary>
            /// Like the other panel builder, this creates a fresh WrapPanel on each call.
            /// </summary>
            public static object BuildAppsWrapPanel(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }
        }
    }
}
