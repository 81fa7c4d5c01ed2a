/*
 * Tests the mail page against a MailStubServer whose IMAP and SMTP ports are read back after
 * start, seeded with a copy of the maildata folder from the test output. ShowPage hosts the
 * MailViewModel's page in a window. AddAlice adds the account through the view model with a false
 * flag for each server, while the first test goes through the IMAP dialog instead. The tests then
 * check the rendered message body, the composer's Markdown, drafts saved in Mail:Drafts, the mail
 * the server stored and the URL passed to the opener. The server is disposed and the window closed
 * at the end of each test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MailStub;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Dialogs;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Models;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.Services;

namespace Synenia.Tests;

public class MailTests
{
    /// <summary>A mail stand-in over a copy of its sample data (alice@example.test / secret, two messages in INBOX).</summary>
    private static MailStubServer StartServer()
    {
        var data = Directory.CreateTempSubdirectory("mail-stub-").FullName;
        // The files are copied into a fresh temp folder, so the server can write into it, for
        // example received mail under smtp, without touching the sample data.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "maildata"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "maildata"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The actual ports are read back afterwards from ImapPort and SmtpPort.
        var server = new MailStubServer(data, 0, 0);
        server.Start();
        return server;
    }

    private static (MailViewModel Vm, MailPage Page, Window Window) ShowPage()
    {
        var vm = HeadlessApp.Services.GetRequiredService<MailViewModel>();
        var page = new MailPage { DataContext = vm };
        var window = new Window { Content = page };
        window.Show();
        return (vm, page, window);
    }

    private static Task AddAlice(MailViewModel vm, MailStubServer server, string password) =>
        vm.Accounts.AddImapAsync("Alice", "alice@example.test", password, new ImapConfig("127.0.0.1", server.ImapPort, false, "127.0.0.1", server.SmtpPort, false));

    [AvaloniaFact]
    public async Task Added_account_lists_its_inbox_and_the_html_message_shows_its_text_and_link()
    {
        using var server = StartServer();
        var (vm, page, window) = ShowPage();
        // The Connect IMAP/SMTP click opens the account dialog as a window owned by this one.
        page.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Connect IMAP/SMTP")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.IsType<ImapAccountDialog>(window.OwnedWindows.Single());
        // Text boxes with a TemplatedParent belong to the NumericUpDowns, so only the dialog's own
        // fields remain. The five texts are zipped onto them in visual order: name, address,
        // password, IMAP host and SMTP host.
        var boxes = dialog.GetVisualDescendants().OfType<TextBox>().Where(b => b.TemplatedParent is null).ToList();
        foreach (var (box, text) in boxes.Zip(["Alice", "alice@example.test", "secret", "127.0.0.1", "127.0.0.1"])) box.Text = text;
        var ports = dialog.GetVisualDescendants().OfType<NumericUpDown>().ToList();
        (ports[0].Value, ports[1].Value) = (server.ImapPort, server.SmtpPort);
        foreach (var check in dialog.GetVisualDescendants().OfType<CheckBox>()) check.IsChecked = false;
        dialog.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "OK")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Polls up to 100 times with 50 ms waits, about five seconds, until a message id starts
        // with the account's address, the prefix every id from that account carries.
        for (var i = 0; i < 100 && !vm.Messages.Any(m => m.Id.StartsWith("alice@example.test/")); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }

        // Ids run account/folder/..., so this prefix keeps the inbox messages, and their subjects
        // come in this order.
        var inbox = vm.Messages.Where(m => m.Id.StartsWith("alice@example.test/INBOX/")).ToList();
        Assert.Equal(["Lunch on Friday?", "Release notes"], inbox.Select(m => m.Subject));
        Assert.Contains(vm.Accounts.Identities, i => i.Email == "alice@example.test" && i.Name == "Alice");
        // A new MailAccountsViewModel over a new ConfigurationService reads the saved default
        // account, which shows that the password was stored.
        Assert.Equal("secret", new MailAccountsViewModel(new ConfigurationService(), []).Default!.Password);
        vm.SelectedMessage = inbox[1];
        Dispatcher.UIThread.RunJobs();

        var body = page.FindControl<ContentControl>("MessageBodyHost")!;
        Assert.Contains(body.GetVisualDescendants().OfType<SelectableTextBlock>(), t => t.Text == "Release 2.0");
        // A link renders as a TextBlock inside an InlineUIContainer within the selectable text.
        // Exactly one is expected, with its href as the tooltip.
        var link = body.GetVisualDescendants().OfType<SelectableTextBlock>().SelectMany(t => t.Inlines ?? []).OfType<InlineUIContainer>()
            .Select(c => c.Child).OfType<TextBlock>().Single();
        Assert.Equal("notes & changes", link.Text);
        Assert.Equal("https://example.test/notes", ToolTip.GetTip(link));

        // Lines straight under <body> show, and a link's &amp; reaches the tooltip as a plain &.
        vm.Messages.Add(new MailMessage { Id = "loose", BodyHtml = "<html><body>Hi Alice,<br>see <a href=\"https://example.test/?a=1&amp;b=2\">this</a></body></html>" });
        vm.SelectedMessage = vm.Messages[^1];
        Dispatcher.UIThread.RunJobs();
        // The loose text forms a single paragraph block whose first Run is the greeting.
        var paragraph = Assert.Single(body.GetVisualDescendants().OfType<SelectableTextBlock>());
        Assert.Equal("Hi Alice,", paragraph.Inlines!.OfType<Run>().First().Text);
        // The &amp; in the href is decoded to & before it becomes the tooltip.
        Assert.Equal("https://example.test/?a=1&b=2", ToolTip.GetTip(paragraph.Inlines!.OfType<InlineUIContainer>().Single().Child));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Wrong_password_shows_the_servers_refusal_and_keeps_no_account()
    {
        using var server = StartServer();
        var (vm, _, window) = ShowPage();
        // The identity count is taken before adding, so the check below shows a refused login
        // added nothing.
        var identities = vm.Accounts.Identities.Count;
        await AddAlice(vm, server, "wrong");

        // The status must carry the server's refusal text.
        Assert.Contains("Authentication failed: wrong user name or password.", vm.Accounts.Status);
        Assert.Equal(identities, vm.Accounts.Identities.Count);
        window.Close();
    }

    [AvaloniaFact]
    public void Formatted_draft_with_an_attachment_is_listed_reopened_and_deleted()
    {
        var (vm, page, window) = ShowPage();
        var file = Path.Combine(Directory.CreateTempSubdirectory("mail-att-").FullName, "plan.txt");
        File.WriteAllText(file, "plan");
        vm.Composer.To = "bob@example.test";
        vm.Composer.Subject = "Plan";
        vm.Composer.BodyMarkdown = "see plan";
        vm.Composer.AddAttachment(file);
        Dispatcher.UIThread.RunJobs();
        var box = page.FindControl<TextBox>("ComposeBodyBox")!;
        // Selects "plan", characters 4 to 8 of "see plan", before pressing B.
        box.SelectionStart = 4;
        box.SelectionEnd = 8;
        page.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "B")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Bold wraps the selection in double asterisks.
        Assert.Equal("see **plan**", vm.Composer.BodyMarkdown);
        page.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Link")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var dialog = Assert.IsType<MailLinkDialog>(window.OwnedWindows.Single());
        var fields = dialog.GetVisualDescendants().OfType<TextBox>().Where(b => b.TemplatedParent is null).ToList();
        (fields[0].Text, fields[1].Text) = ("doc", "https://example.test/doc");
        dialog.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "OK")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("see **plan**[doc](https://example.test/doc)", vm.Composer.BodyMarkdown);

        // Saving puts the draft at index 0 and persists it in Mail:Drafts, attachment path
        // included.
        vm.SaveDraftCommand.Execute(null);
        var draft = vm.Drafts[0];
        Assert.Equal("Plan", draft.Subject);
        Assert.Equal([file], draft.Attachments);
        Assert.Contains("plan.txt", new ConfigurationService().GetSetting("Mail:Drafts"));
        // Attachments are cleared, so reopening the draft must restore them from the draft itself.
        vm.Composer.Attachments.Clear();
        vm.OpenDraftCommand.Execute(draft);
        Assert.Equal("plan.txt", vm.Composer.Attachments.Single().FileName);

        // Deleting removes the draft from the list and from the saved setting.
        vm.DeleteDraftCommand.Execute(draft);
        Assert.DoesNotContain(draft, vm.Drafts);
        Assert.DoesNotContain("Plan", new ConfigurationService().GetSetting("Mail:Drafts"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Sent_mail_reaches_the_smtp_server_with_its_html_body_and_attachment()
    {
        using var server = StartServer();
        var (vm, _, window) = ShowPage();
        await AddAlice(vm, server, "secret");
        var file = Path.Combine(Directory.CreateTempSubdirectory("mail-att-").FullName, "report.txt");
        File.WriteAllText(file, "report");
        vm.Composer.To = "bob@example.test";
        vm.Composer.Subject = "Report";
        vm.Composer.BodyMarkdown = "**done**";
        vm.Composer.AddAttachment(file);

        // The Markdown **done** must be sent as <strong>done</strong>. The server writes each
        // received mail as a file under its smtp folder, and exactly one is expected.
        await vm.SendCommand.ExecuteAsync(null);

        // A null Status means no error was reported. After sending, the composer's attachments are
        // emptied.
        Assert.Null(vm.Accounts.Status);
        var sent = File.ReadAllText(Directory.GetFiles(Path.Combine(server.DataDir, "smtp")).Single());
        Assert.Contains("Subject: Report", sent);
        Assert.Contains("<strong>done</strong>", sent);
        Assert.Contains("report.txt", sent);
        Assert.Empty(vm.Composer.Attachments);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Clicked_link_in_an_opened_mail_reaches_the_url_opener()
    {
        // A stand-in xdg-open first on PATH writes the URL it is given to a file.
        var bin = Directory.CreateTempSubdirectory("mail-open-").FullName;
        var opened = Path.Combine(bin, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        // The owner read, write and execute bits make the script runnable.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        using var server = StartServer();
        var (vm, page, window) = ShowPage();
        await AddAlice(vm, server, "secret");
        vm.SelectedMessage = vm.Messages.First(m => m.Subject == "Release notes");
        Dispatcher.UIThread.RunJobs();

        var link = page.FindControl<ContentControl>("MessageBodyHost")!.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "notes & changes");
        ProjectsTests.Tap(window, link);
        // The opener runs as a separate process, so the test waits until the file has content.
        await SettingsTests.WaitForAsync(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
        Environment.SetEnvironmentVariable("PATH", path);
        // echo adds a newline, hence the Trim.
        Assert.Equal("https://example.test/notes", File.ReadAllText(opened).Trim());
        window.Close();
    }

    [AvaloniaFact]
    public void Bold_button_wraps_the_selection_and_leaves_the_focus_in_the_body()
    {
        var (vm, page, window) = ShowPage();
        vm.Composer.BodyMarkdown = "alpha beta";
        Dispatcher.UIThread.RunJobs();
        var box = page.FindControl<TextBox>("ComposeBodyBox")!;
        box.Focus();
        (box.SelectionStart, box.SelectionEnd) = (6, 10);
        ProjectsTests.Tap(window, page.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "B")));
        Assert.Equal("alpha **beta**", vm.Composer.BodyMarkdown);

        // Space then types into the body rather than pressing the button again.
        window.KeyTextInput(" ");
        Assert.Equal("alpha **beta** ", vm.Composer.BodyMarkdown);
        // The composer text is emptied before closing, since the view model comes from the shared
        // provider.
        vm.Composer.BodyMarkdown = "";
        window.Close();
    }
}
