/*
 * Builds the row shown for one MCP server entry: a two-column grid with the bound name,
 * description and connection summary on the left and an Install button on the right. Text colours
 * follow theme resources, and the button runs a command from the enclosing list's data context
 * with the entry as its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Dialogs;

public partial class SkillImportDialog : Window
{
    private static Control BuildMcpServerItem()
    {
        // The star column takes the leftover width, while the Auto column sizes to the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(4)
        };

        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 0);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // Observing the resource lets the colour follow theme changes after the row is built.
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
        details.Children.Add(nameText);

        // Long descriptions wrap to at most two lines, then end in an ellipsis.
        var descriptionText = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextSecondary"));
        details.Children.Add(descriptionText);

        var connectionText = new TextBlock { FontSize = 10 };
        connectionText.Bind(TextBlock.TextProperty, new Binding("ConnectionSummary"));
        connectionText.Bind(TextBlock.ForegroundProperty, connectionText.GetResourceObservable("TextMuted"));
        details.Children.Add(connectionText);

        grid.Children.Add(details);

        var installButton = new Button
        {
            Content = "Install",
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(installButton, 1);
        // The row's data context is the entry itself, so the command is looked up on the nearest
        // ItemsControl's data context instead.
        installButton.Bind(Button.CommandProperty, new Binding("DataContext.InstallMcpCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A binding with no path passes the whole entry.
        installButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(installButton);

        return grid;
    }
}
