/*
 * Builds in code the item views for the projects page's backlink and outline lists, each as a
 * factory that returns an object and is handed an IServiceProvider it never reads. Every button
 * binds its Command to a command on the DataContext of the nearest ancestor UserControl, and binds
 * its CommandParameter to the item itself, so a click passes the clicked entry to the page-level
 * view model. The two backlink builders differ only in the source name's colour resource. The
 * outline builder styles its text from the item's Level and Indent through converters.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Synenia.App.Avalonia.Views.Controls;

namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class ProjectsPage : UserControl
    {
        private partial class ProjectsPageBuilder
        {
            /// <summary>
            /// Backlink entry whose source name uses the AccentBlue resource; the item is read
            /// through its SourceName and Context properties.
            /// </summary>
            public static object BuildBacklinkAccentButton(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("SyneniaGhost");
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Padding = new Thickness(10, 5, 10, 5);
                button.Margin = new Thickness(2, 0, 2, 0);
                // The item is the button's data context, so the command is reached by walking up
                // to a UserControl and reading its DataContext; a plain
                // "NavigateToBacklinkCommand" path would be looked up on the item instead.
                button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToBacklinkCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                // A binding with no path yields the whole data context, so the parameter is the
                // backlink item itself.
                button.Bind(Button.CommandParameterProperty, new Binding());

                var stackPanel = new StackPanel();
                button.Content = stackPanel;
                stackPanel.Spacing = 2;

                var sourceNameText = new TextBlock();
                stackPanel.Children.Add(sourceNameText);
                sourceNameText.Bind(TextBlock.TextProperty, new Binding("SourceName"));
                sourceNameText.FontSize = 12;
                sourceNameText.FontWeight = FontWeight.SemiBold;
                // A dynamic resource lets the brush follow later changes to the AccentBlue
                // resource instead of keeping the value found at build time.
                sourceNameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));

                var contextText = new TextBlock();
                stackPanel.Children.Add(contextText);
                contextText.Bind(TextBlock.TextProperty, new Binding("Context"));
                contextText.FontSize = 11;
                contextText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                // Context is held to one line and cut with an ellipsis, so long surrounding text
                // does not make one entry taller than the others.
                contextText.TextTrimming = TextTrimming.CharacterEllipsis;
                contextText.MaxLines = 1;

                return button;
            }

            /// <summary>
            /// Identical to the accent builder except that the source name uses TextSecondary, so a
            /// layout or binding change made to one usually belongs in the other too.
            /// </summary>
            public static object BuildBacklinkSecondaryButton(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("SyneniaGhost");
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Padding = new Thickness(10, 5, 10, 5);
                button.Margin = new Thickness(2, 0, 2, 0);
                button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToBacklinkCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());

                var stackPanel = new StackPanel();
                button.Content = stackPanel;
                stackPanel.Spacing = 2;

                var sourceNameText = new TextBlock();
                stackPanel.Children.Add(sourceNameText);
                sourceNameText.Bind(TextBlock.TextProperty, new Binding("SourceName"));
                sourceNameText.FontSize = 12;
                sourceNameText.FontWeight = FontWeight.SemiBold;
                sourceNameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));

                var contextText = new TextBlock();
                stackPanel.Children.Add(contextText);
                contextText.Bind(TextBlock.TextProperty, new Binding("Context"));
                contextText.FontSize = 11;
                contextText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
                contextText.TextTrimming = TextTrimming.CharacterEllipsis;
                contextText.MaxLines = 1;

                return button;
            }

            /// <summary>
            /// Outline entry, with tighter padding and no outer margin compared with the backlink
            /// buttons.
            /// </summary>
            public static object BuildOutlineItemButton(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("SyneniaGhost");
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Padding = new Thickness(6, 3, 6, 3);
                button.Margin = new Thickness(0, 0, 0, 0);
                // Uses NavigateToOutlineItemCommand, found through the same ancestor UserControl
                // lookup as the backlink command.
                button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToOutlineItemCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());

                var itemText = new TextBlock();
                button.Content = itemText;
                itemText.Bind(TextBlock.TextProperty, new Binding("Text"));
                itemText.FontSize = 12;
                // Level drives both colour and weight through two converters, and Indent becomes
                // the text's margin, so nesting depth shifts the text inside a full-width button.
                itemText.Bind(TextBlock.ForegroundProperty, new Binding("Level") { Converter = OutlineLevelConverter.Instance });
                itemText.Bind(TextBlock.FontWeightProperty, new Binding("Level") { Converter = OutlineFontWeightConverter.Instance });
                itemText.Bind(Layoutable.MarginProperty, new Binding("Indent") { Converter = IndentToMarginConverter.Instance });
                // Long headings are cut with an ellipsis at the button's width.
                itemText.TextTrimming = TextTrimming.CharacterEllipsis;

                return button;
            }
        }
    }
}
