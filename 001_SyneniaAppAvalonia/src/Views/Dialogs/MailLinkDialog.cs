/*
 * Asks for a link's text and URL in a modal window and closes with a Result, or with null on
 * Cancel. The URL box starts with the https scheme already typed. SetInitialLabel can prefill the
 * text box before the window is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>Asks for a link's label and URL for the mail composer.</summary>
public class MailLinkDialog : Window
{
    public sealed record Result(string Label, string Url);

    private readonly TextBox _label = new(), _url = new() { Text = "https://" };

    public MailLinkDialog()
    {
        Title = "Link";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var ok = new Button { Content = "OK", IsDefault = true };
        ok.Click += (_, _) =>
        {
            // A blank URL keeps the window open.
            if (string.IsNullOrWhiteSpace(_url.Text)) return;
            var url = _url.Text.Trim();
            Close(new Result(string.IsNullOrWhiteSpace(_label.Text) ? url : _label.Text, url));
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close(null);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Text" }, _label,
                new TextBlock { Text = "URL" }, _url,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } },
            },
        };
    }

    public void SetInitialLabel(string label) => _label.Text = label;
}
