using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Services.Integrations.Telegram;

/// <summary>A Telegram chat paired with the bot.</summary>
public sealed record TelegramAllowedChat(long ChatId, string? Title)
{
    public string DisplayName => string.IsNullOrEmpty(Title) ? ChatId.ToString() : Title;
}

/// <summary>Telegram bot settings.</summary>
public partial class TelegramSettings : ObservableObject
{
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _defaultWorkspaceRoot = "";
}
