/*
 * Builds a clickable row for one workspace-type item, showing its icon, name and description from
 * bindings that resolve against the row's DataContext. Clicking runs a command found on the
 * nearest enclosing UserControl's DataContext and passes it the item itself. Colours come from
 * dynamic resources, so they follow resource changes at runtime.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        /// <summary>
        /// The bindings expect the DataContext to expose Icon, Name and Description; a missing
        /// property leaves that part empty.
        /// </summary>
        public static object BuildWorkspaceTypeButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("SyneniaGhost");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Padding = new Thickness(14, 12, 14, 12);
            button.Margin = new Thickness(0, 2, 0, 2);
            // The button's own DataContext is the item, so the command is looked up on the nearest
            // UserControl ancestor's DataContext instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.CreateFromWorkspaceTypeCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A Binding with no path yields the whole DataContext, so the command receives the
            // clicked item as its parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // "Auto,*" sizes column 0 to the 36-pixel icon box and gives all remaining width to
            // the text column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            button.Content = grid;

            var iconBorder = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(8)
            };
            grid.Children.Add(iconBorder);
            // A dynamic resource re-resolves when the resource changes, unlike a fixed brush.
            iconBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceHover"));
            iconBorder.HorizontalAlignment = HorizontalAlignment.Center;
            iconBorder.VerticalAlignment = VerticalAlignment.Center;

            var icon = new MaterialIcon();
            iconBorder.Child = icon;
            icon.Bind(MaterialIcon.KindProperty, new Binding("Icon"));
            icon.Width = 20;
            icon.Height = 20;
            icon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));

            var textPanel = new StackPanel();
            grid.Children.Add(textPanel);
            // Without this the panel would stay in column 0 and overlap the icon.
            Grid.SetColumn(textPanel, 1);
            textPanel.Margin = new Thickness(12, 0, 0, 0);
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            var nameText = new TextBlock();
            textPanel.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontSize = 14;
            nameText.FontWeight = FontWeight.Medium;
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));

            var descriptionText = new TextBlock();
            textPanel.Children.Add(descriptionText);
            descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
            descriptionText.FontSize = 12;
            descriptionText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));

            return button;
        }
    }
}
