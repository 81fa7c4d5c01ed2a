using System.Collections.ObjectModel;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Synenia.App.Core.Models;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>A saved, unsent mail.</summary>
public sealed record MailDraft(string Subject, string To, DateTime UpdatedAt, string BodyMarkdown, IReadOnlyList<string> Attachments);

/// <summary>A sender identity of the mail accounts.</summary>
public sealed record MailIdentity(string Name, string Email, bool IsDefault);

/// <summary>An IMAP/SMTP account; the e-mail address is the user name on both servers.</summary>
public sealed record MailAccount(string DisplayName, string Email, string Password, ImapConfig Config);

/// <summary>The connected mail accounts and their sender identities. The accounts (with their passwords) are kept in
/// settings ("Mail:Accounts"); each account's folders are fetched into the message list.</summary>
public partial class MailAccountsViewModel : ObservableObject
{
    private const string AccountsSetting = "Mail:Accounts";
    private const int FetchLimit = 50;
    private readonly ConfigurationService _config;
    private readonly ObservableCollection<MailMessage> _messages;
    private readonly List<MailAccount> _accounts;

    public MailAccountsViewModel(ConfigurationService config, ObservableCollection<MailMessage> messages)
    {
        _config = config;
        _messages = messages;
        _accounts = Load(config);
        RefreshIdentities();
    }

    /// <summary>The accounts kept in settings.</summary>
    public static List<MailAccount> Load(ConfigurationService config) =>
        JsonSerializer.Deserialize<List<MailAccount>>(config.GetSetting(AccountsSetting) ?? "[]") ?? new();

    /// <summary>Connects the client to the account's IMAP server and logs in.</summary>
    public static async Task ConnectImapAsync(ImapClient client, MailAccount account)
    {
        await client.ConnectAsync(account.Config.ImapHost, account.Config.ImapPort,
            account.Config.ImapUseSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
        await client.AuthenticateAsync(account.Email, account.Password);
    }

    public ObservableCollection<MailIdentity> Identities { get; } = new();

    /// <summary>The last server error (e.g. a refused login), shown on the page.</summary>
    [ObservableProperty] private string? _status;

    /// <summary>The account mail is sent from: the first one.</summary>
    public MailAccount? Default => _accounts.FirstOrDefault();

    /// <summary>Logs in and fetches the account's folders; only an account the server accepts is kept.</summary>
    public async Task AddImapAsync(string displayName, string email, string password, ImapConfig config)
    {
        var account = new MailAccount(displayName, email, password, config);
        if (!await FetchIntoListAsync(account)) return;
        _accounts.RemoveAll(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        _accounts.Add(account);
        _config.UpdateSetting(AccountsSetting, JsonSerializer.Serialize(_accounts));
        RefreshIdentities();
    }

    /// <summary>Fetches the messages of every kept account.</summary>
    public async Task RefreshAsync()
    {
        foreach (var account in _accounts.ToList())
            await FetchIntoListAsync(account);
    }

    private async Task<bool> FetchIntoListAsync(MailAccount account)
    {
        List<MailMessage> fetched;
        try
        {
            fetched = await FetchAsync(account);
        }
        catch (Exception ex)
        {
            Status = $"{account.Email}: {ex.Message}";
            return false;
        }
        Status = null;
        var prefix = account.Email + "/";
        var all = _messages.Where(m => !m.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Concat(fetched).OrderByDescending(m => m.Received).ToList();
        _messages.Clear();
        foreach (var message in all) _messages.Add(message);
        return true;
    }

    /// <summary>The newest messages (up to 50) of each selectable folder.</summary>
    private static async Task<List<MailMessage>> FetchAsync(MailAccount account)
    {
        using var client = new ImapClient();
        await ConnectImapAsync(client, account);
        var result = new List<MailMessage>();
        foreach (var folder in await client.GetFoldersAsync(client.PersonalNamespaces[0]))
        {
            if (folder.Attributes.HasFlag(FolderAttributes.NoSelect) || folder.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
            await folder.OpenAsync(FolderAccess.ReadOnly);
            for (var i = Math.Max(0, folder.Count - FetchLimit); i < folder.Count; i++)
            {
                var mime = await folder.GetMessageAsync(i);
                var text = mime.TextBody ?? WebUtility.HtmlDecode(Regex.Replace(mime.HtmlBody ?? "", "<[^>]+>", " "));
                result.Add(new MailMessage
                {
                    Id = $"{account.Email}/{folder.FullName}/{i + 1}",
                    From = mime.From.ToString(),
                    Subject = mime.Subject ?? "",
                    Received = mime.Date.LocalDateTime,
                    Snippet = Regex.Replace(text, @"\s+", " ").Trim() is var s && s.Length > 120 ? s[..120] : s,
                    BodyText = mime.TextBody,
                    BodyHtml = mime.HtmlBody,
                });
            }
            await folder.CloseAsync();
        }
        await client.DisconnectAsync(true);
        return result;
    }

    /// <summary>Sends the composed mail from the account through its SMTP server: the Markdown as text, its HTML rendering, the attachments.</summary>
    public static async Task SendAsync(MailAccount account, MailComposerViewModel composer)
    {
        var body = new BodyBuilder { TextBody = composer.BodyMarkdown, HtmlBody = Markdig.Markdown.ToHtml(composer.BodyMarkdown) };
        foreach (var attachment in composer.Attachments)
            await body.Attachments.AddAsync(attachment.Path);
        var message = new MimeMessage { Subject = composer.Subject, Body = body.ToMessageBody() };
        message.From.Add(new MailboxAddress(account.DisplayName, account.Email));
        message.To.AddRange(InternetAddressList.Parse(composer.To));
        using var smtp = new SmtpClient();
        await smtp.ConnectAsync(account.Config.SmtpHost, account.Config.SmtpPort,
            account.Config.SmtpUseStartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.Auto);
        if (smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication))
            await smtp.AuthenticateAsync(account.Email, account.Password);
        await smtp.SendAsync(message);
        await smtp.DisconnectAsync(true);
    }

    private void RefreshIdentities()
    {
        Identities.Clear();
        foreach (var account in _accounts)
            Identities.Add(new MailIdentity(string.IsNullOrWhiteSpace(account.DisplayName) ? account.Email : account.DisplayName, account.Email, Identities.Count == 0));
    }
}

/// <summary>Mail page: the message list, the open message, drafts, accounts and the composer.
/// Drafts are kept in settings ("Mail:Drafts").</summary>
public partial class MailViewModel : ObservableObject
{
    private const string DraftsSetting = "Mail:Drafts";
    private readonly ConfigurationService _config;
    private MailDraft? _openDraft;

    public MailViewModel(ConfigurationService config)
    {
        _config = config;
        Accounts = new MailAccountsViewModel(config, Messages);
        foreach (var draft in JsonSerializer.Deserialize<List<MailDraft>>(config.GetSetting(DraftsSetting) ?? "[]") ?? new())
            Drafts.Add(draft);
        _ = Accounts.RefreshAsync();
    }

    public MailAccountsViewModel Accounts { get; }
    public MailComposerViewModel Composer { get; } = new();
    public ObservableCollection<MailMessage> Messages { get; } = new();
    public ObservableCollection<MailDraft> Drafts { get; } = new();
    public ObservableCollection<string> SelectedMessageIds { get; } = new();

    [ObservableProperty] private MailMessage? _openMessage;
    [ObservableProperty] private MailMessage? _selectedMessage;

    partial void OnSelectedMessageChanged(MailMessage? value) => OpenMessage = value;

    /// <summary>Saves the composer as a draft; a draft that was opened into the composer is replaced.</summary>
    [RelayCommand]
    private void SaveDraft()
    {
        if (_openDraft is not null) Drafts.Remove(_openDraft);
        _openDraft = new MailDraft(Composer.Subject, Composer.To, DateTime.Now, Composer.BodyMarkdown, Composer.Attachments.Select(a => a.Path).ToList());
        Drafts.Insert(0, _openDraft);
        SaveDrafts();
    }

    [RelayCommand]
    private void OpenDraft(MailDraft draft)
    {
        Composer.To = draft.To;
        Composer.Subject = draft.Subject;
        Composer.BodyMarkdown = draft.BodyMarkdown;
        Composer.Attachments.Clear();
        foreach (var path in draft.Attachments) Composer.AddAttachment(path);
        _openDraft = draft;
    }

    [RelayCommand]
    private void DeleteDraft(MailDraft draft)
    {
        Drafts.Remove(draft);
        if (_openDraft == draft) _openDraft = null;
        SaveDrafts();
    }

    /// <summary>Sends the composer from the default account; a sent draft is deleted and the composer emptied.</summary>
    [RelayCommand]
    private async Task SendAsync()
    {
        if (Accounts.Default is not { } account)
        {
            Accounts.Status = "No mail account connected.";
            return;
        }
        try
        {
            await MailAccountsViewModel.SendAsync(account, Composer);
        }
        catch (Exception ex)
        {
            Accounts.Status = ex.Message;
            return;
        }
        Accounts.Status = null;
        if (_openDraft is not null) DeleteDraft(_openDraft);
        Composer.To = Composer.Subject = Composer.BodyMarkdown = "";
        Composer.Attachments.Clear();
    }

    private void SaveDrafts() => _config.UpdateSetting(DraftsSetting, JsonSerializer.Serialize(Drafts));
}
