/*
 * Asks a yes/no question in a modal window of fixed width that cannot be resized and whose height
 * follows the message. Configure sets the title, the message and both button labels. The confirm
 * button closes with true and the cancel button with false. A destructive confirm takes its text
 * colour from the DangerRed resource; a non-destructive one becomes the default button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>Modal yes/no question; ShowDialog&lt;bool&gt; returns true when the user confirms.</summary>
public class ConfirmDialog : Window
{
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
    private readonly Button _confirm = new() { Padding = new Thickness(20, 8, 20, 8) };
    /// <summary>
    /// IsCancel lets Escape press this button, so Escape closes the window with false.
    /// </summary>
    private readonly Button _cancel = new() { Content = "Cancel", Padding = new Thickness(20, 8, 20, 8), IsCancel = true };

    public ConfirmDialog()
    {
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("ContentBackground");
        _message[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary");
        _confirm.Click += (_, _) => Close(true);
        _cancel.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                _message,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { _cancel, _confirm },
                },
            },
        };
    }

    public void Configure(string title, string message, string confirmButtonText, bool isDestructive, string cancelButtonText = "Cancel")
    {
        Title = title;
        _message.Text = message;
        _confirm.Content = confirmButtonText;
        _cancel.Content = cancelButtonText;
        // Only in the non-destructive case is the confirm button the default, so Enter never
        // accepts a destructive action.
        if (isDestructive)
            _confirm[!ForegroundProperty] = new DynamicResourceExtension("DangerRed");
        else
            _confirm.IsDefault = true;
    }
}
