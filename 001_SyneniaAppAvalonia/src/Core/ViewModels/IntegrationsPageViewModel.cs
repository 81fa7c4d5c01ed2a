using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.Services.Integrations.Telegram;

namespace Synenia.App.Core.ViewModels;

/// <summary>Integrations settings: Composio MCP hub, Telegram bot and Slack workspaces.</summary>
public partial class IntegrationsPageViewModel : ObservableObject
{
    public ComposioSettings Composio { get; } = new();
    public TelegramSettings Telegram { get; } = new();

    [ObservableProperty] private string _composioApiKey = "";
    [ObservableProperty] private string _composioStatus = "";
    [ObservableProperty] private bool _composioIsBusy;
    [ObservableProperty] private bool _composioIsConnected;
    public ObservableCollection<string> ComposioToolNames { get; } = new();

    [ObservableProperty] private string _telegramBotToken = "";
    [ObservableProperty] private string _telegramStatus = "";
    [ObservableProperty] private bool _telegramIsBusy;
    [ObservableProperty] private string? _telegramPairingCode;
    [ObservableProperty] private string? _telegramPairingExpiresLabel;
    public ObservableCollection<TelegramAllowedChat> TelegramAllowedChats { get; } = new();

    [ObservableProperty] private string _slackBotToken = "";
    [ObservableProperty] private string _slackStatus = "";
    [ObservableProperty] private bool _slackIsBusy;
    public ObservableCollection<IntegrationAccount> SlackAccounts { get; } = new();

    [RelayCommand]
    private Task ConnectComposioAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task ConnectTelegramAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task GenerateTelegramPairingCodeAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task RemoveTelegramChatAsync(TelegramAllowedChat? chat) => throw new NotImplementedException();

    [RelayCommand]
    private Task ConnectSlackAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task DisconnectSlackAsync(IntegrationAccount? account) => throw new NotImplementedException();
}
