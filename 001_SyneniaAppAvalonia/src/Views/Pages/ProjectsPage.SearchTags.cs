/*
 * Builds the projects page's search-result rows, tag-filter chips and seven-column items panel in
 * code rather than markup. Each method returns a new control whose bindings resolve against
 * whatever DataContext it later receives. The two button builders bind Command to a
 * ProjectsViewModel command taken from the DataContext of the nearest enclosing UserControl, and
 * bind CommandParameter to data from their own item. The IServiceProvider passed in is only
 * consumed when those reflection bindings are provided.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        /// <summary>
        /// Search hit row. Bold file name over the one-line context.
        /// Click invokes OpenSearchResultCommand with the hit itself.
        /// </summary>
        public static object BuildSearchResultButton(IServiceProvider serviceProvider)
        {
            // Stretching the button while left-aligning its content makes the whole row width
            // clickable but keeps the text flush left.
            var btn = new Button
            {
                Padding = new global::Avalonia.Thickness(8, 4),
                Margin = new global::Avalonia.Thickness(0, 1, 0, 1),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            btn.Classes.Add("SyneniaGhost");
            // The path climbs to the enclosing UserControl and casts its DataContext to
            // ProjectsViewModel. ProvideValue gets the caller's service provider so this path,
            // including the vm: cast, can be resolved.
            btn[!Button.CommandProperty] = new ReflectionBindingExtension(
                "$parent[UserControl].((vm:ProjectsViewModel)DataContext).OpenSearchResultCommand")
                .ProvideValue(serviceProvider);
            // An empty-path binding passes the row's own DataContext, the search hit object, as
            // the command parameter rather than one of its properties.
            btn[!Button.CommandParameterProperty] = new global::Avalonia.Data.Binding();
            var panel = new StackPanel { Spacing = 1 };
            panel.Children.Add(new TextBlock
            {
                FontSize = 12,
                FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("FileName"),
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
            });
            // Muted body line with the hit's context text.
            panel.Children.Add(new TextBlock
            {
                FontSize = 10,
                [!TextBlock.TextProperty] = new global::Avalonia.Data.Binding("Context"),
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            });
            // The panel stacks the bold file name above the single trimmed context line.
            btn.Content = panel;
            return btn;
        }

        /// <summary>
        /// Tag chip: "#name (count)". Click invokes FilterByTagCommand
        /// with the tag's FullTag.
        /// </summary>
        public static object BuildFilterTagButton(IServiceProvider serviceProvider)
        {
            var btn = new Button
            {
                Padding = new global::Avalonia.Thickness(4, 2),
                Margin = new global::Avalonia.Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            btn.Classes.Add("SyneniaGhost");
            // This is the same ancestor lookup as the search row, but it targets the tag filter
            // command instead.
            btn[!Button.CommandProperty] = new ReflectionBindingExtension(
                "$parent[UserControl].((vm:ProjectsViewModel)DataContext).FilterByTagCommand")
                .ProvideValue(serviceProvider);
            // The click passes FullTag while the chip displays Name, so the label and the filter
            // value can differ.
            btn[!Button.CommandParameterProperty] = new global::Avalonia.Data.Binding("FullTag");
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            panel.Children.Add(new TextBlock
            {
                FontSize = 10,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
                Inlines = { new Run { Text = "#" },
                             new Run { [!Run.TextProperty] = new global::Avalonia.Data.Binding("Name") } },
            });
            // Count chip: hidden when Count is 0, so the chip stays
            // compact when there's nothing to show.
            var count = new TextBlock
            {
                FontSize = 9,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                [!TextBlock.IsVisibleProperty] = new global::Avalonia.Data.Binding("Count"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Count is wrapped with spaces inside the parentheses, so a Count of 3 renders as "( 3
            // )".
            count.Inlines!.Add(new Run { Text = "(" });
            count.Inlines.Add(" ");
            count.Inlines.Add(new Run { [!Run.TextProperty] = new global::Avalonia.Data.Binding("Count") });
            count.Inlines.Add(" ");
            count.Inlines.Add(new Run { Text = ")" });
            panel.Children.Add(count);
            btn.Content = panel;
            return btn;
        }

        /// <summary>
        /// Items panel laying its children out in seven equal columns.
        /// </summary>
        public static object BuildSevenColumnGrid(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            // Template priority ranks below a local value, so an explicit Columns set later
            // overrides the seven. Rows are left unset and grow with the item count: 10 items give
            // 2 rows, the last holding 3.
            grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
            return grid;
        }
    }
}
