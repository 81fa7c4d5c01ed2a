/*
 * Shows, for each mail account of the mail page, the statistics kept in one JSON object under
 * "EmailRag:Index", keyed by the account's email. Refresh joins the account list with that object,
 * supplying defaults where an entry is missing. ReindexAccount connects over IMAP, counts the
 * messages in every selectable folder of the first personal namespace, and notes the date of each
 * folder's last message. It then writes a fresh entry for the account and refreshes.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>
/// Settings panel for the email search index, per mail account: the accounts are the mail page's ("Mail:Accounts");
/// re-indexing an account reads its IMAP folders and keeps the message count, the newest received date, the time of the
/// run and its error in "EmailRag:Index".
/// </summary>
public partial class EmailRagSettingsViewModel : ObservableObject
{
    private const string IndexSetting = "EmailRag:Index";
    private readonly ConfigurationService _config;

    public EmailRagSettingsViewModel(ConfigurationService config)
    {
        _config = config;
        // Fills the list at construction, so the panel shows the accounts without a separate load
        // call.
        Refresh();
    }

    /// <summary>The mail accounts with their index statistics.</summary>
    public ObservableCollection<EmailRagAccount> Accounts { get; } = new();

    [ObservableProperty] private string _statusText = "";

    [RelayCommand]
    private void Refresh()
    {
        var index = Index();
        Accounts.Clear();
        foreach (var account in MailAccountsViewModel.Load(_config))
        {
            var email = account.Email;
            // An account never indexed has no entry; its count shows 0 and its dates stay null.
            var entry = index[email];
            Accounts.Add(new EmailRagAccount(email, account.DisplayName ?? email,
                entry?["MessageCount"]?.GetValue<int>() ?? 0, entry?["LastSynced"]?.GetValue<DateTime?>(),
                entry?["UpToDate"]?.GetValue<DateTime?>(), entry?["LastError"]?.GetValue<string>()));
        }
    }

    [RelayCommand]
    private async Task ReindexAccount(object? account)
    {
        if (account is not EmailRagAccount target) return;
        var stored = MailAccountsViewModel.Load(_config).FirstOrDefault(a => a.Email == target.AccountId);
        if (stored is null) return;
        // LastSynced is set before connecting, so a failed run still records when it was tried.
        // The new entry replaces the old one whole, so a failure drops the earlier count and date.
        var entry = new JsonObject { ["LastSynced"] = DateTime.Now };
        try
        {
            using var client = new ImapClient();
            await MailAccountsViewModel.ConnectImapAsync(client, stored);
            var count = 0;
            DateTime? newest = null;
            // Only folders of the first personal namespace are counted.
            foreach (var folder in await client.GetFoldersAsync(client.PersonalNamespaces[0]))
            {
                // Folders that do not exist or cannot be selected cannot be opened, so they are
                // skipped.
                if (folder.Attributes.HasFlag(FolderAttributes.NonExistent) || folder.Attributes.HasFlag(FolderAttributes.NoSelect)) continue;
                await folder.OpenAsync(FolderAccess.ReadOnly);
                count += folder.Count;
                if (folder.Count > 0)
                {
                    // The message at index Count-1 is taken as the folder's newest, converted to
                    // local time. The latest such date across folders is kept.
                    var date = (await folder.GetMessageAsync(folder.Count - 1)).Date.LocalDateTime;
                    if (newest is null || date > newest) newest = date;
                }
                await folder.CloseAsync();
            }
            await client.DisconnectAsync(true);
            entry["MessageCount"] = count;
            entry["UpToDate"] = newest;
            StatusText = L.GetString("EmailRag_AccountReindexed", target.DisplayName);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or ImapProtocolException or ImapCommandException
                                       or AuthenticationException or SslHandshakeException or InvalidOperationException)
        {
            entry["LastError"] = ex.Message;
            StatusText = ex.Message;
        }
        // The index is read again just before writing, so other accounts' entries stored since
        // Refresh are kept.
        var index = Index();
        index[target.AccountId] = entry;
        _config.UpdateSetting(IndexSetting, index.ToJsonString());
        Refresh();
    }

    /// <summary>
    /// A missing setting parses as "{}". JSON that is not an object yields a new empty object.
    /// </summary>
    private JsonObject Index() => JsonNode.Parse(_config.GetSetting(IndexSetting) ?? "{}") as JsonObject ?? new JsonObject();
}

/// <summary>Index statistics of one mail account.</summary>
public sealed record EmailRagAccount(string AccountId, string DisplayName, int MessageCount, DateTime? LastSynced, DateTime? UpToDate, string? LastError)
{
    public bool HasError => !string.IsNullOrEmpty(LastError);
}
