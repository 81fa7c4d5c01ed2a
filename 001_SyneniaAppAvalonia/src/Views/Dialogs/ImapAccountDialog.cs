/*
 * Gathers an IMAP/SMTP account in a modal window and closes with a Result, or with null on Cancel.
 * OK does nothing until both the e-mail and the IMAP host are filled in. After that it trims those
 * two and the SMTP host, keeps the name and password as typed, and packs the hosts, ports and
 * security flags into an ImapConfig. The form starts at port 993 with SSL/TLS ticked and port 587
 * with STARTTLS ticked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Synenia.App.Core.Models.Integrations;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>Asks for an IMAP/SMTP account: name, address, password and servers.</summary>
public class ImapAccountDialog : Window
{
    public sealed record Result(string DisplayName, string Email, string Password, ImapConfig Config);

    private readonly TextBox _name = new(), _email = new(), _password = new() { PasswordChar = '•' };
    private readonly TextBox _imapHost = new(), _smtpHost = new();
    /// <summary>
    /// The bounds keep the value inside the TCP port range 1–65535. A cleared box gives a null
    /// Value, which the OK handler turns back into 993, or into 587 for SMTP.
    /// </summary>
    private readonly NumericUpDown _imapPort = new() { Value = 993, Minimum = 1, Maximum = 65535, FormatString = "0" };
    private readonly NumericUpDown _smtpPort = new() { Value = 587, Minimum = 1, Maximum = 65535, FormatString = "0" };
    private readonly CheckBox _imapSsl = new() { Content = "SSL/TLS", IsChecked = true }, _smtpStartTls = new() { Content = "STARTTLS", IsChecked = true };

    public ImapAccountDialog()
    {
        Title = "IMAP";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var ok = new Button { Content = "OK", IsDefault = true };
        ok.Click += (_, _) =>
        {
            // If either field is blank, the click is ignored and the window stays open without
            // showing any message.
            if (string.IsNullOrWhiteSpace(_email.Text) || string.IsNullOrWhiteSpace(_imapHost.Text)) return;
            // The int cast truncates the spinner's value. An empty SMTP host becomes "" rather
            // than null, and an unticked checkbox (IsChecked == true is false) gives false.
            Close(new Result(_name.Text ?? "", _email.Text.Trim(), _password.Text ?? "",
                new ImapConfig(_imapHost.Text.Trim(), (int)(_imapPort.Value ?? 993), _imapSsl.IsChecked == true, _smtpHost.Text?.Trim() ?? "", (int)(_smtpPort.Value ?? 587), _smtpStartTls.IsChecked == true)));
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => Close(null);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Name" }, _name,
                new TextBlock { Text = "E-mail" }, _email,
                new TextBlock { Text = "Password" }, _password,
                new TextBlock { Text = "IMAP server" }, _imapHost, _imapPort, _imapSsl,
                new TextBlock { Text = "SMTP server" }, _smtpHost, _smtpPort, _smtpStartTls,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } },
            },
        };
    }
}
