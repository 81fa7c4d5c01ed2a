/*
 * Edits and persists the LLM provider settings and lists the models the provider reports. The
 * constructor loads address, model and key from ConfigurationService, and each later edit writes
 * the trimmed value straight back under the keys that AiEditorActionsService exposes.
 * RefreshModels uses the current BaseUrl and ApiKey to call the provider's model listing and
 * rebuilds Models, reporting the count or the error in StatusText.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Headers;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Llm;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the LLM provider (an OpenAI-compatible endpoint): address, model, key, and the models it offers.</summary>
public partial class LlmSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Shared by every instance; hitting the 15-second limit raises a TaskCanceledException, which
    /// RefreshModels catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly ConfigurationService _config;

    public LlmSettingsViewModel(ConfigurationService config)
    {
        _config = config;
        // Assigning the backing fields rather than the properties keeps the change handlers below
        // from writing the loaded values back during construction.
        _baseUrl = config.GetSetting(AiEditorActionsService.BaseUrlKey) ?? "";
        _model = config.GetSetting(AiEditorActionsService.ModelKey) ?? "";
        _apiKey = config.GetSetting(AiEditorActionsService.ApiKeyKey) ?? "";
    }

    /// <summary>Empty means the provider's default address.</summary>
    [ObservableProperty] private string _baseUrl;
    [ObservableProperty] private string _model;
    [ObservableProperty] private string _apiKey;
    [ObservableProperty] private string _statusText = "";

    /// <summary>
    /// Fires on every change, so each keystroke is saved; the stored value is trimmed while the
    /// bound property keeps the text as typed.
    /// </summary>
    partial void OnBaseUrlChanged(string value) => _config.UpdateSetting(AiEditorActionsService.BaseUrlKey, value.Trim());
    partial void OnModelChanged(string value) => _config.UpdateSetting(AiEditorActionsService.ModelKey, value.Trim());
    partial void OnApiKeyChanged(string value) => _config.UpdateSetting(AiEditorActionsService.ApiKeyKey, value.Trim());

    /// <summary>The models the configured provider lists, with the capabilities it reports for them.</summary>
    public ObservableCollection<LlmModelEntry> Models { get; } = new();

    public IReadOnlyList<LlmReferenceLink> ReferenceLinks { get; } =
    [
        new("https://platform.openai.com/docs/models", "OpenAI", "Models"),
        new("https://docs.anthropic.com/en/docs/about-claude/models", "Anthropic", "Models"),
        new("https://ollama.com/library", "Ollama", "Local models"),
    ];

    /// <summary>Reads GET {base}/models; "supported_parameters" (where the provider gives it) marks tool calling and reasoning.</summary>
    [RelayCommand]
    private async Task RefreshModels()
    {
        // Cleared before the request, so a failed refresh does not leave models from an earlier
        // address in the list.
        Models.Clear();
        try
        {
            // The trailing slash is dropped so that "…/v1/" and "…/v1" both request "…/v1/models";
            // a blank address falls back to the built-in default.
            var baseUrl = string.IsNullOrWhiteSpace(BaseUrl) ? "https://api.openai.com/v1" : BaseUrl.Trim().TrimEnd('/');
            using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/models");
            // Without a key the request carries no Authorization header.
            if (!string.IsNullOrWhiteSpace(ApiKey))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey.Trim());
            using var response = await Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            foreach (var model in doc.RootElement.GetProperty("data").EnumerateArray())
            {
                // A missing or non-array "supported_parameters" gives an empty set, so both badges
                // stay off; for ["tools", "temperature"] ToolCalling is true and Thinking false.
                var parameters = model.TryGetProperty("supported_parameters", out var p) && p.ValueKind == JsonValueKind.Array
                    ? p.EnumerateArray().Select(e => e.GetString()).ToHashSet()
                    : [];
                Models.Add(new LlmModelEntry(model.GetProperty("id").GetString() ?? "",
                    ToolCalling: parameters.Contains("tools"), Thinking: parameters.Contains("reasoning")));
            }
            StatusText = $"{Models.Count} model(s)";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or NotSupportedException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Malformed addresses, HTTP failures, timeouts, invalid JSON and a missing "data" or
            // "id" all end here; models added before a mid-loop failure stay in the list.
            StatusText = "Error: " + ex.Message;
        }
    }
}

/// <summary>A model row of the LLM settings, with its capability badges.</summary>
public sealed record LlmModelEntry(string DisplayName, bool AgentReady = false, bool Thinking = false, bool ToolCalling = false, bool Legacy = false);

/// <summary>A documentation link shown under the LLM settings.</summary>
public sealed record LlmReferenceLink(string Url, string Title, string Topic);
