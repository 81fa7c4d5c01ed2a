/*
 * Shows info and error messages in the same small window with a close button, and routes
 * confirmations to App.ConfirmAsync with localized button texts.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Synenia.App.Core.Abstractions;

namespace Synenia.App.Avalonia.Services;

/// <summary>Message boxes as small modal windows over the main window.</summary>
public class AvaloniaMessageDialogService : IMessageDialogService
{
    public Task ShowInfoAsync(string message, string title) => ShowMessageAsync(message, title);

    public Task ShowErrorAsync(string message, string title) => ShowMessageAsync(message, title);

    public Task<bool> ShowConfirmAsync(string message, string title)
        => App.ConfirmAsync(title, message, L.GetString("Common_Confirm"), L.GetString("Common_Cancel"));

    private static async Task ShowMessageAsync(string message, string title)
    {
        // IsDefault and IsCancel let both Enter and Escape press the close button.
        var close = new Button { Content = L.GetString("Common_Close"), IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        // The window sizes to its text up to 480 units wide, and the text wraps beyond that.
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 480,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, close },
            },
        };
        close.Click += (_, _) => dialog.Close();
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // With a main window the dialog is modal over it; otherwise it is shown on its own, and
        // the task completes when its Closed event fires.
        if (owner is not null) { await dialog.ShowDialog(owner); return; }
        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
    }
}
