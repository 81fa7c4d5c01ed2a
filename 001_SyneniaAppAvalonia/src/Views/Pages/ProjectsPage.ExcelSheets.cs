/*
 * Builds three pieces of UI in code: a key/value row for frontmatter, a name label and a sheet
 * grid control. Each method takes an IServiceProvider and returns an object. The frontmatter row
 * and name label bind to properties of whatever data context they inherit. Only the row uses the
 * provider, to find an owning ProjectsPage so that edits in its value box reach that page's
 * lost-focus handler.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Synenia.App.Avalonia.Views.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        public static object BuildFrontmatterRow(IServiceProvider serviceProvider)
        {
            // Is null if the provider has no IRootObjectProvider or the root is not a
            // ProjectsPage; the row is still built, but its value box then gets no lost-focus
            // handler.
            var page = (serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as ProjectsPage;

            // The key column is fixed at 100 pixels and the value box takes the rest of the width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                Margin = new Thickness(0, 1, 0, 1)
            };

            var keyLabel = new TextBlock();
            grid.Children.Add(keyLabel);
            Grid.SetColumn(keyLabel, 0);
            // Binding paths resolve against the inherited data context, so items must expose Key
            // and Value.
            keyLabel.Bind(TextBlock.TextProperty, new Binding("Key"));
            keyLabel.FontSize = 11;
            keyLabel.FontWeight = FontWeight.SemiBold;
            // A resource observable keeps the brush updated if the resource changes, instead of
            // reading it once.
            keyLabel.Bind(TextBlock.ForegroundProperty, keyLabel.GetResourceObservable("TextMuted"));
            keyLabel.VerticalAlignment = VerticalAlignment.Center;

            var valueBox = new TextBox();
            grid.Children.Add(valueBox);
            Grid.SetColumn(valueBox, 1);
            valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
            valueBox.FontSize = 11;
            valueBox.Padding = new Thickness(6, 2, 6, 2);
            valueBox.CornerRadius = new CornerRadius(3);
            valueBox.BorderThickness = new Thickness(1);
            valueBox.Bind(TextBox.BorderBrushProperty, valueBox.GetResourceObservable("BorderDefault"));
            valueBox.Bind(TextBox.BackgroundProperty, valueBox.GetResourceObservable("CardBackground"));
            valueBox.Bind(TextBox.ForegroundProperty, valueBox.GetResourceObservable("TextPrimary"));
            if (page != null)
            {
                // Because the last argument is false, the handler is skipped when another handler
                // has already marked LostFocus handled.
                valueBox.AddHandler(InputElement.LostFocusEvent, page.FrontmatterValue_LostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            }

            return grid;
        }

        public static object BuildNameLabel(IServiceProvider serviceProvider)
        {
            var nameLabel = new TextBlock();
            nameLabel.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameLabel.FontSize = 12;
            nameLabel.Padding = new Thickness(4, 2, 4, 2);
            return nameLabel;
        }

        /// <summary>
        /// Each call returns a new control with no bindings or handlers attached here.
        /// </summary>
        public static object BuildExcelSheetGrid(IServiceProvider serviceProvider)
        {
            return new ExcelSheetGridControl();
        }
    }
}
