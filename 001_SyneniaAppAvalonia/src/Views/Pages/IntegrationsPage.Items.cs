/*
 * Supplies the link handler and the code-built item templates that the integration cards use:
 * chips naming tools, flowing in a horizontal wrap panel, rows for allowed chats with a remove
 * button, and Slack account rows from the shared builder. Each builder returns a new control whose
 * bindings resolve against the item it is templated for.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>IntegrationsPage: the link handler and the list item builders its cards use.</summary>
public partial class IntegrationsPage
{
    private void OpenDashboard_Click(object? sender, RoutedEventArgs e)
    {
        // Only a control whose Tag is a string acts; any other sender or Tag is ignored.
        // UseShellExecute hands the string to the operating system shell, which opens it with its
        // default handler, for example a web address in the browser.
        if (sender is Control { Tag: string url })
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    private static Panel? BuildToolNamesPanel() => new WrapPanel { Orientation = Orientation.Horizontal };

    private static Control BuildToolNameItem() => new Border
    {
        Padding = new Thickness(8, 3, 8, 3),
        Margin = new Thickness(0, 0, 6, 6),
        CornerRadius = new CornerRadius(8),
        [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceSubtle"),
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontSize = 11,
            FontFamily = new FontFamily("ui-monospace, Menlo, Consolas, monospace"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
        },
    };

    /// <summary>
    /// The row's DataContext is the chat item, so the remove command is found on the DataContext of
    /// the enclosing ItemsControl. The item itself is passed as the parameter, which tells the
    /// command which chat to remove.
    /// </summary>
    private static Control BuildAllowedChatItem() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Margin = new Thickness(0, 4, 0, 0),
        Children =
        {
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("DisplayName"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
            },
            new Button
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "SyneniaSecondary" },
                [!ContentControl.ContentProperty] = new DynamicResourceExtension("Telegram_RemoveChat"),
                [!Button.CommandProperty] = new Binding("DataContext.RemoveTelegramChatCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
                },
                [!Button.CommandParameterProperty] = new Binding(),
            },
        },
    };

    /// <summary>
    /// Delegates to the shared row builder with a null argument and casts its result to Control.
    /// </summary>
    private static Control BuildSlackAccountItem() => (Control)IntegrationsPageBuilder.BuildSlackAccountRow(null!);
}
