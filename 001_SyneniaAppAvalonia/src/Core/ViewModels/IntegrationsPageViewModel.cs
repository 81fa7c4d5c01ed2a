/*
 * Edits and persists the settings of three integrations: the Composio MCP hub, a Telegram bot and
 * Slack workspaces. The constructor loads each value from settings and only then hooks Save to the
 * two settings objects, so later toggles are written at once. Save writes every key each time. The
 * connect commands call the services' endpoints: Composio over MCP to list tools, Telegram getMe
 * followed by a pairing loop that polls getUpdates for "/start <code>", and Slack auth.test to add
 * the team. Results go into a status string per integration, and busy flags are reset in finally.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ModelContextProtocol.Client;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Integrations.Telegram;

namespace Synenia.App.Core.ViewModels;

/// <summary>Integrations settings: Composio MCP hub, Telegram bot and Slack workspaces.</summary>
public partial class IntegrationsPageViewModel : ObservableObject
{
    /// <summary>
    /// One shared client with a 30-second timeout for every call here, including each getUpdates
    /// poll.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly ConfigurationService _config;

    public IntegrationsPageViewModel(ConfigurationService config)
    {
        _config = config;
        // Only the exact string "true" enables an integration.
        Composio.Enabled = config.GetSetting("Composio:Enabled") == "true";
        Composio.McpUrl = config.GetSetting("Composio:McpUrl") ?? "https://connect.composio.dev/mcp";
        ComposioApiKey = config.GetSetting("Composio:ApiKey") ?? "";
        Telegram.Enabled = config.GetSetting("Telegram:Enabled") == "true";
        Telegram.DefaultWorkspaceRoot = config.GetSetting("Telegram:DefaultWorkspaceRoot") ?? "";
        TelegramBotToken = config.GetSetting("Telegram:BotToken") ?? "";
        // A missing setting reads as "[]", an empty list.
        foreach (var chat in JsonSerializer.Deserialize<List<TelegramAllowedChat>>(config.GetSetting("Telegram:AllowedChats") ?? "[]")!)
            TelegramAllowedChats.Add(chat);
        foreach (var account in JsonSerializer.Deserialize<List<IntegrationAccount>>(config.GetSetting("Slack:Accounts") ?? "[]")!)
            SlackAccounts.Add(account);
        // Hooked after loading; otherwise each assignment during loading would call Save with
        // half-loaded values.
        Composio.PropertyChanged += (_, _) => Save();
        Telegram.PropertyChanged += (_, _) => Save();
    }

    public ComposioSettings Composio { get; } = new();
    public TelegramSettings Telegram { get; } = new();

    /// <summary>
    /// The API key and bot token are written only when Save runs, for example on connect or on a
    /// toggle, not while they are typed.
    /// </summary>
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

    /// <summary>
    /// Not part of Save. After ConnectSlackAsync the token lives only inside the stored account.
    /// </summary>
    [ObservableProperty] private string _slackBotToken = "";
    [ObservableProperty] private string _slackStatus = "";
    [ObservableProperty] private bool _slackIsBusy;
    public ObservableCollection<IntegrationAccount> SlackAccounts { get; } = new();

    /// <summary>How long a pairing code stays valid, and how often the bot's updates are polled for "/start &lt;code&gt;".</summary>
    private static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan PairingPollInterval = TimeSpan.FromSeconds(1);

    // Base addresses of the Telegram Bot API and the Slack Web API (settings, so a stand-in can take their place).
    private string TelegramApi => $"{(_config.GetSetting("Telegram:ApiUrl") ?? "https://api.telegram.org").TrimEnd('/')}/bot{TelegramBotToken.Trim()}";
    private string SlackApi => (_config.GetSetting("Slack:ApiUrl") ?? "https://slack.com/api").TrimEnd('/');

    private void Save()
    {
        _config.UpdateSetting("Composio:Enabled", Composio.Enabled ? "true" : "false");
        _config.UpdateSetting("Composio:McpUrl", Composio.McpUrl);
        _config.UpdateSetting("Composio:ApiKey", ComposioApiKey);
        _config.UpdateSetting("Telegram:Enabled", Telegram.Enabled ? "true" : "false");
        _config.UpdateSetting("Telegram:DefaultWorkspaceRoot", Telegram.DefaultWorkspaceRoot);
        _config.UpdateSetting("Telegram:BotToken", TelegramBotToken);
        _config.UpdateSetting("Telegram:AllowedChats", JsonSerializer.Serialize(TelegramAllowedChats));
        _config.UpdateSetting("Slack:Accounts", JsonSerializer.Serialize(SlackAccounts));
    }

    /// <summary>Connects to the Composio MCP endpoint with the API key and lists its tools.</summary>
    [RelayCommand]
    private async Task ConnectComposioAsync()
    {
        ComposioIsBusy = true;
        Save();
        ComposioToolNames.Clear();
        try
        {
            // Uses the streamable HTTP transport, with the trimmed API key sent as the x-api-key
            // header.
            var transport = new HttpClientTransport(new HttpClientTransportOptions
            {
                Endpoint = new Uri(Composio.McpUrl),
                TransportMode = HttpTransportMode.StreamableHttp,
                AdditionalHeaders = new Dictionary<string, string> { ["x-api-key"] = ComposioApiKey.Trim() },
            });
            // The client is disposed when the method ends; the connection serves only to list the
            // tools.
            await using var client = await McpClient.CreateAsync(transport);
            foreach (var tool in (await client.ListToolsAsync()).OrderBy(t => t.Name))
                ComposioToolNames.Add(tool.Name);
            ComposioIsConnected = true;
            ComposioStatus = $"Connected · {ComposioToolNames.Count} tools";
        }
        catch (Exception ex)
        {
            ComposioIsConnected = false;
            ComposioStatus = $"Error: {ex.Message}";
        }
        finally
        {
            ComposioIsBusy = false;
        }
    }

    /// <summary>Checks the bot token (getMe); when it is accepted, a pairing code is generated at once.</summary>
    [RelayCommand]
    private async Task ConnectTelegramAsync()
    {
        TelegramIsBusy = true;
        Save();
        try
        {
            using var response = await Http.GetAsync($"{TelegramApi}/getMe");
            var json = await response.Content.ReadFromJsonAsync<JsonElement>();
            // A reply with "ok" false carries its reason in "description".
            if (json.GetProperty("ok").GetBoolean())
            {
                TelegramStatus = $"Connected as @{json.GetProperty("result").GetProperty("username").GetString()}";
                // Pairing starts right after the token is accepted.
                GenerateTelegramPairingCode();
            }
            else TelegramStatus = $"Error: {json.GetProperty("description").GetString()}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or UriFormatException)
        {
            TelegramStatus = $"Error: {ex.Message}";
        }
        finally
        {
            TelegramIsBusy = false;
        }
    }

    /// <summary>A one-time code; the chat that sends the bot "/start &lt;code&gt;" before it expires becomes an allowed chat.</summary>
    [RelayCommand]
    private void GenerateTelegramPairingCode()
    {
        // Six characters from a 32-character alphabet give 32^6 = 1,073,741,824 possible codes.
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
        var expires = DateTime.Now + PairingLifetime;
        TelegramPairingCode = code;
        TelegramPairingExpiresLabel = $"valid until {expires:HH:mm}";
        // Runs in the background without being awaited. Generating another code ends this loop,
        // since TelegramPairingCode no longer matches.
        _ = WaitForPairingAsync(code, expires);
    }

    private async Task WaitForPairingAsync(string code, DateTime expires)
    {
        // getUpdates returns only updates with an id at or above offset, so advancing it keeps
        // each update from being seen twice.
        long offset = 0;
        // Stops when the code is replaced, paired or cleared, or when it expires.
        while (TelegramPairingCode == code && DateTime.Now < expires)
        {
            try
            {
                var updates = await Http.GetFromJsonAsync<JsonElement>($"{TelegramApi}/getUpdates?offset={offset}");
                foreach (var update in updates.GetProperty("result").EnumerateArray())
                {
                    // The offset moves past every update, matching or not, so unrelated messages
                    // are consumed too.
                    offset = update.GetProperty("update_id").GetInt64() + 1;
                    if (!update.TryGetProperty("message", out var message) || !message.TryGetProperty("text", out var text)
                        || text.GetString()?.Trim() != $"/start {code}") continue;
                    var chat = message.GetProperty("chat");
                    // Group chats have a title and private chats a username; otherwise the title
                    // stays null.
                    var title = chat.TryGetProperty("title", out var t) ? t.GetString()
                        : chat.TryGetProperty("username", out var u) ? u.GetString() : null;
                    var chatId = chat.GetProperty("id").GetInt64();
                    // A chat already allowed is not added twice, but pairing still completes.
                    if (TelegramAllowedChats.All(c => c.ChatId != chatId)) TelegramAllowedChats.Add(new TelegramAllowedChat(chatId, title));
                    TelegramPairingCode = null;
                    TelegramPairingExpiresLabel = null;
                    Save();
                    (await Http.PostAsJsonAsync($"{TelegramApi}/sendMessage", new { chat_id = chatId, text = "Connected." })).Dispose();
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                // The error is shown and polling continues until expiry or a new code.
                TelegramStatus = $"Error: {ex.Message}";
            }
            await Task.Delay(PairingPollInterval);
        }
        // Cleared only if still this loop's code, so a newer code is not wiped.
        if (TelegramPairingCode == code)
        {
            TelegramPairingCode = null;
            TelegramPairingExpiresLabel = null;
        }
    }

    [RelayCommand]
    private void RemoveTelegramChat(TelegramAllowedChat? chat)
    {
        // Save runs only when the chat was actually in the list.
        if (chat is null || !TelegramAllowedChats.Remove(chat)) return;
        Save();
    }

    /// <summary>Checks the bot token (auth.test) and adds its workspace to the accounts.</summary>
    [RelayCommand]
    private async Task ConnectSlackAsync()
    {
        SlackIsBusy = true;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{SlackApi}/auth.test");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SlackBotToken.Trim());
            using var response = await Http.SendAsync(request);
            var json = await response.Content.ReadFromJsonAsync<JsonElement>();
            // A failed check shows Slack's "error" field and adds nothing.
            if (!json.GetProperty("ok").GetBoolean())
            {
                SlackStatus = $"Error: {json.GetProperty("error").GetString()}";
                return;
            }
            var account = new IntegrationAccount(json.GetProperty("team_id").GetString()!, json.GetProperty("team").GetString()!, SlackBotToken.Trim());
            // An account with the same team id is replaced, so reconnecting updates its token
            // instead of adding a duplicate.
            foreach (var old in SlackAccounts.Where(a => a.Id == account.Id).ToList()) SlackAccounts.Remove(old);
            SlackAccounts.Add(account);
            // The input is cleared once the token is stored in the account.
            SlackBotToken = "";
            SlackStatus = $"Connected to {account.DisplayName}";
            Save();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException or UriFormatException)
        {
            SlackStatus = $"Error: {ex.Message}";
        }
        finally
        {
            SlackIsBusy = false;
        }
    }

    [RelayCommand]
    private void DisconnectSlack(IntegrationAccount? account)
    {
        // Removing an account not in the list does nothing, and nothing is saved.
        if (account is null || !SlackAccounts.Remove(account)) return;
        SlackStatus = $"Disconnected from {account.DisplayName}";
        Save();
    }
}
