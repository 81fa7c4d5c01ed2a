/*
 * Builds, in code, the row visuals for two command-palette lists on the projects page: one list
 * whose rows pick an entry and one whose rows run a command. Each row is a stretched, ghost-styled
 * button. Its command comes from a page binding named after that command, and its parameter is the
 * row's own data context, so a click passes the item itself. Colours come from dynamic resources,
 * so they follow resource changes at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Controls;
using Material.Icons;
using Material.Icons.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class ProjectsPage : UserControl
    {
        private partial class ProjectsPageBuilder
        {
            /// <summary>
            /// Row for a list of plain items, where the data context is shown as the text next to a
            /// small muted icon.
            /// </summary>
            public static object BuildSelectCommandItem(IServiceProvider serviceProvider)
            {
                var button = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 1, 0, 1)
                };
                button.Classes.Add("SyneniaGhost");
                button.Bind(Button.CommandProperty, CreatePageCommandBinding("QuickSwitcherSelectCommand"));
                // An empty Binding targets the current DataContext, so the command receives the
                // whole row item rather than one of its properties.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                button.Content = panel;

                var icon = new MaterialIcon
                {
                    Kind = (MaterialIconKind)2859,
                    Width = 14,
                    Height = 14
                };
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                panel.Children.Add(icon);

                var text = new TextBlock
                {
                    FontSize = 13
                };
                // Binds straight to the row item, the same source the command parameter uses.
                text.Bind(TextBlock.TextProperty, new Binding());
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                panel.Children.Add(text);

                return button;
            }

            /// <summary>
            /// Row for command items that expose Label and Shortcut. The label fills the star
            /// column, and the shortcut sits in the Auto column at the right edge, sized to its
            /// text.
            /// </summary>
            public static object BuildExecuteCommandItem(IServiceProvider serviceProvider)
            {
                var button = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 1, 0, 1)
                };
                button.Classes.Add("SyneniaGhost");
                button.Bind(Button.CommandProperty, CreatePageCommandBinding("ExecuteCommandCommand"));
                button.Bind(Button.CommandParameterProperty, new Binding());

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                button.Content = grid;

                var label = new TextBlock
                {
                    FontSize = 13
                };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
                grid.Children.Add(label);

                var shortcut = new TextBlock
                {
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Column 1 is the Auto column. The label has no column set, so it stays in column
                // 0.
                Grid.SetColumn(shortcut, 1);
                shortcut.Bind(TextBlock.TextProperty, new Binding("Shortcut"));
                shortcut.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                shortcut.Bind(Visual.IsVisibleProperty, new Binding("Shortcut.Length"));
                grid.Children.Add(shortcut);

                return button;
            }
        }
    }
}
