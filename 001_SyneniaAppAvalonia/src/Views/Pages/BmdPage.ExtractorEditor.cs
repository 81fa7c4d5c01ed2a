/*
 * Builds, in code rather than markup, an Avalonia card that shows an extractor's name and
 * description above an editable list of its fields. BuildExtractorCard creates the card and an
 * ItemsControl whose item template calls BuildFieldRow once for each BmdFieldEditor item. Neither
 * method sets a DataContext. All bindings are by property name and resolve against the context the
 * returned control inherits: the card against an object with DisplayName, Description and Fields,
 * and each row against one field item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class BmdPage : UserControl
{
    private partial class PageBuilders
    {
        public static object BuildExtractorCard(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                Padding = new Thickness(16, 16, 16, 16)
            };
            card.Classes.Add("SyneniaCard");

            var content = new StackPanel
            {
                Spacing = 10
            };
            card.Child = content;

            var header = new StackPanel();
            content.Children.Add(header);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 14
            };
            header.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

            var description = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            header.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            // Binding to the resource observable, rather than reading it once, keeps the
            // foreground in step if the TextSecondary resource changes later, for example on a
            // theme switch.
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));

            var fields = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<BmdFieldEditor>((_, _) => (Control)BuildFieldRow(serviceProvider))
            };
            content.Children.Add(fields);
            fields.Bind(ItemsControl.ItemsSourceProperty, new Binding("Fields"));

            return card;
        }

        public static object BuildFieldRow(IServiceProvider serviceProvider)
        {
            var row = new StackPanel
            {
                Spacing = 3,
                Margin = new Thickness(0, 4, 0, 4)
            };

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            row.Children.Add(header);

            var label = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            header.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var type = new TextBlock
            {
                FontSize = 10
            };
            header.Children.Add(type);
            // Without this, the type text would sit in column 0 on top of the label.
            Grid.SetColumn(type, 1);
            type.Bind(TextBlock.TextProperty, new Binding("Type"));
            type.Bind(TextBlock.ForegroundProperty, type.GetResourceObservable("TextSecondary"));

            var value = new TextBox
            {
                FontSize = 12
            };
            row.Children.Add(value);
            // TextBox.Text binds two-way by default, so edits are written back to StringValue.
            value.Bind(TextBox.TextProperty, new Binding("StringValue"));
            // The watermark shows DefaultPreview only while the box is empty.
            value.Bind(TextBox.WatermarkProperty, new Binding("DefaultPreview"));

            var description = new TextBlock
            {
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap
            };
            row.Children.Add(description);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));
            // Fields with a null or empty Description hide this line instead of leaving a blank
            // one.
            description.Bind(Visual.IsVisibleProperty, new Binding("Description")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });

            return row;
        }
    }
}
