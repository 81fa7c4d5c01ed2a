/*
 * Builds the item visuals for two lists on the settings page in code: a removable chip for each
 * allowed program, and a row for each language model with its capability badges. Each builder
 * returns the root control, whose DataContext is the list item. Colors come from dynamic resource
 * keys, so they follow theme changes. The model row hands each badge to CreateBadge, which binds
 * the badge's visibility to a property of the item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        private partial class ItemTemplates
        {
            // Chip für ein erlaubtes Programm inklusive Entfernen-Knopf
            public static object BuildAllowedAppChip(IServiceProvider provider)
            {
                var chip = new Border
                {
                    CornerRadius = new CornerRadius(12d),
                    Padding = new Thickness(8d, 3d, 8d, 3d),
                    Margin = new Thickness(0d, 0d, 6d, 6d)
                };
                chip.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentBlueSubtle"));

                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d
                };
                chip.Child = row;

                var name = new TextBlock
                {
                    FontSize = 11d,
                    FontWeight = FontWeight.SemiBold
                };
                // An empty Binding targets the DataContext itself, so the item is shown directly
                // as the program name.
                name.Bind(TextBlock.TextProperty, new Binding());
                name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
                row.Children.Add(name);

                var removeButton = new Button
                {
                    Width = 16d,
                    Height = 16d,
                    Padding = new Thickness(0d, 0d, 0d, 0d)
                };
                removeButton.Classes.Add("SyneniaIcon");
                // The command lives on the page's view model, not on the item, so the binding
                // walks up to the nearest UserControl ancestor and reads from its DataContext. If
                // another UserControl sits between the chip and the page, the path resolves
                // against that one instead.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.SandboxSettings.RemoveAllowedAppCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // The item itself is passed as the parameter, which tells the remove command which
                // entry to drop.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                // A 10×10 icon in a 16×16 button with zero padding leaves 3 pixels free on each
                // side.
                removeButton.Content = new MaterialIcon
                {
                    Kind = MaterialIconKind.Close,
                    Width = 10d,
                    Height = 10d
                };
                row.Children.Add(removeButton);

                return chip;
            }

            // Zeile eines Modells mit Namen und Fähigkeits-Badges
            public static object BuildLlmModelRow(IServiceProvider provider)
            {
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var name = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Reads DisplayName from the model item.
                name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                row.Children.Add(name);

                // All four badges are always added in this order: Agent, Thinking, Tools, Legacy.
                // Each one hides itself through its visibility binding, so a model with none of
                // these flags shows only its name.
                row.Children.Add(CreateBadge("AccentBlueSubtle", "AgentReady",
                    "Geprüft agent-tauglich (Tool-Bench, SWE-Bench, OSWorld o.ä.)", "🤖 Agent", "AccentBlue"));
                row.Children.Add(CreateBadge("SurfaceSubtle", "Thinking",
                    "Modell hat eine explizite Reasoning-/Thinking-Phase", "🧠 Thinking", "TextSecondary"));
                row.Children.Add(CreateBadge("SurfaceSubtle", "ToolCalling",
                    "Tool-Calling (Function Calls) wird unterstützt", "🛠\uFE0F Tools", "TextSecondary"));
                row.Children.Add(CreateBadge("SurfaceSubtle", "Legacy",
                    "Legacy / vom Anbieter abgekündigt", "⚠ Legacy", "TextMuted"));

                return row;
            }

            private static Border CreateBadge(string backgroundKey, string visibilityPath, string tip, string text, string foregroundKey)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(4d),
                    Padding = new Thickness(4d, 1d, 4d, 1d)
                };
                badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension(backgroundKey));
                // The path names a property of the model item whose value controls whether this
                // badge is shown.
                badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                // The tooltip is a fixed string, so it does not change with the item.
                ToolTip.SetTip(badge, tip);

                var label = new TextBlock
                {
                    Text = text,
                    FontSize = 10d
                };
                label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundKey));
                badge.Child = label;

                return badge;
            }
        }
    }
}
