using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Models;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>A saved, unsent mail.</summary>
public sealed record MailDraft(string Subject, string To, DateTime UpdatedAt, string BodyMarkdown);

/// <summary>A sender identity of the mail accounts.</summary>
public sealed record MailIdentity(string Name, string Email, bool IsDefault);

/// <summary>The connected mail accounts and their sender identities.</summary>
public partial class MailAccountsViewModel : ObservableObject
{
    public ObservableCollection<MailIdentity> Identities { get; } = new();

    public Task AddImapAsync(string displayName, string email, string password, ImapConfig config) => throw new NotImplementedException();
}

/// <summary>Mail page: the message list, the open message, drafts, accounts and the composer.</summary>
public partial class MailViewModel : ObservableObject
{
    public MailAccountsViewModel Accounts { get; } = new();
    public MailComposerViewModel Composer { get; } = new();
    public ObservableCollection<MailMessage> Messages { get; } = new();
    public ObservableCollection<MailDraft> Drafts { get; } = new();
    public ObservableCollection<string> SelectedMessageIds { get; } = new();

    [ObservableProperty] private MailMessage? _openMessage;
    [ObservableProperty] private MailMessage? _selectedMessage;

    partial void OnSelectedMessageChanged(MailMessage? value) => OpenMessage = value;

    [RelayCommand]
    private void OpenDraft(MailDraft draft)
    {
        Composer.To = draft.To;
        Composer.Subject = draft.Subject;
        Composer.BodyMarkdown = draft.BodyMarkdown;
    }

    [RelayCommand]
    private void DeleteDraft(MailDraft draft) => Drafts.Remove(draft);
}
