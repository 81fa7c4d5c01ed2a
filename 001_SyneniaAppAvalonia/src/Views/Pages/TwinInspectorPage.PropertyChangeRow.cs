/*
 * Builds an untyped two-column row whose texts bind to Key, Before, After and Delta on the data
 * context it is given. The key sits on the left and the muted "before → after (delta)" text on the
 * right.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class TwinInspectorPage : UserControl
{
    private static Control BuildPropertyChangeRow()
    {
        // The key column takes the leftover width, while the change column sizes to its text.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var keyText = new TextBlock { FontSize = 11 };
        Grid.SetColumn(keyText, 0);
        keyText.Bind(TextBlock.TextProperty, new Binding("Key"));
        grid.Children.Add(keyText);

        var changeText = new TextBlock { FontSize = 11 };
        Grid.SetColumn(changeText, 1);
        // Looks up the TextMuted resource reactively, so the colour follows theme changes.
        changeText.Bind(TextBlock.ForegroundProperty, changeText.GetResourceObservable("TextMuted"));

        var beforeRun = new Run();
        beforeRun.Bind(Run.TextProperty, new Binding("Before"));
        changeText.Inlines!.Add(beforeRun);
        changeText.Inlines.Add(new Run { Text = " → " });

        var afterRun = new Run();
        afterRun.Bind(Run.TextProperty, new Binding("After"));
        changeText.Inlines.Add(afterRun);
        // Together with the next run, this leaves two spaces before the parenthesis.
        changeText.Inlines.Add(" ");
        changeText.Inlines.Add(new Run { Text = " (" });

        var deltaRun = new Run();
        deltaRun.Bind(Run.TextProperty, new Binding("Delta"));
        changeText.Inlines.Add(deltaRun);
        changeText.Inlines.Add(new Run { Text = ")" });

        grid.Children.Add(changeText);

        return grid;
    }
}
