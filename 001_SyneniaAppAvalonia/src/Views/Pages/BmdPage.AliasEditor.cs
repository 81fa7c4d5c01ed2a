/*
 * Builds the visual row for one alias entry in code rather than XAML: a three-column grid whose
 * text boxes bind to the row item's Header and Alias, plus a remove button that reaches up to the
 * list for its command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class BmdPage : UserControl
{
    private partial class PageBuilders
    {
        /// <summary>
        /// Builds one alias row: header text, normalised key and a remove button
        /// bound to the owning list's remove command.
        /// </summary>
        public static object BuildAliasRow(IServiceProvider serviceProvider)
        {
            // "*,*,Auto" splits the spare width equally between the two text boxes and gives the
            // button only its own size.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            // The path resolves against the row's DataContext, which is the alias item the row
            // displays.
            var headerBox = new TextBox
            {
                [!TextBox.TextProperty] = new Binding("Header"),
                Watermark = "BMD header (e.g. Firma)",
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0)
            };
            row.Children.Add(headerBox);
            Grid.SetColumn(headerBox, 0);

            var aliasBox = new TextBox
            {
                [!TextBox.TextProperty] = new Binding("Alias"),
                Watermark = "normalised key (e.g. company)",
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0)
            };
            row.Children.Add(aliasBox);
            Grid.SetColumn(aliasBox, 1);

            // The row's DataContext is the item, so the command is taken from the nearest ancestor
            // ItemsControl's DataContext. The path-less Binding passes the item itself as the
            // parameter, identifying which entry to remove.
            var removeButton = new Button
            {
                [!Button.CommandProperty] = new Binding("DataContext.RemoveAliasCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                },
                [!Button.CommandParameterProperty] = new Binding(),
                Content = new MaterialIcon
                {
                    Kind = MaterialIconKind.Close,
                    Width = 12,
                    Height = 12
                }
            };
            removeButton.Classes.Add("SyneniaSecondary");
            row.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 2);

            return row;
        }
    }
}
