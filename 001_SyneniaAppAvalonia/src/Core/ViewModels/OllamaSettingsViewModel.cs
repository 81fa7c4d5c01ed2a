/*
 * Edits the stored Ollama address and checks the server behind it. Changing Url writes it to
 * ConfigurationService, with a blank entry stored as null. Probe queries the resolved
 * OllamaBaseUrl rather than Url, fills Models with the installed model names and sets IsReachable,
 * Version and StatusText from the result.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the local Ollama server; Probe asks it for its version and its models.</summary>
public partial class OllamaSettingsViewModel : ObservableObject
{
    /// <summary>
    /// The five-second limit applies to each of Probe's two requests separately; a timeout raises a
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly ConfigurationService _config;

    public OllamaSettingsViewModel(ConfigurationService config)
    {
        _config = config;
        // Set on the backing field so OnUrlChanged does not write the loaded value back.
        _url = config.OllamaUrl ?? "";
    }

    /// <summary>The Ollama address; empty means the default http://localhost:11434.</summary>
    [ObservableProperty] private string _url;
    [ObservableProperty] private bool _isProbing;
    [ObservableProperty] private bool _isReachable;
    [ObservableProperty] private string _version = "";
    [ObservableProperty] private string _statusText = "";

    /// <summary>Names of the models the server reported on the last probe.</summary>
    public ObservableCollection<string> Models { get; } = new();

    partial void OnUrlChanged(string value) => _config.OllamaUrl = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [RelayCommand]
    private async Task Probe()
    {
        IsProbing = true;
        // Cleared up front, so a failed probe leaves no stale names from an earlier server.
        Models.Clear();
        try
        {
            var url = _config.OllamaBaseUrl;
            using var version = JsonDocument.Parse(await Http.GetStringAsync(url + "/api/version"));
            Version = version.RootElement.GetProperty("version").GetString() ?? "";
            using var tags = JsonDocument.Parse(await Http.GetStringAsync(url + "/api/tags"));
            foreach (var model in tags.RootElement.GetProperty("models").EnumerateArray())
                Models.Add(model.GetProperty("name").GetString() ?? "");
            IsReachable = true;
            StatusText = $"Ollama {Version}: {Models.Count} model(s)";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or NotSupportedException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A failure after the version call, such as a missing "models" property, still resets
            // Version and marks the server unreachable.
            IsReachable = false;
            Version = "";
            StatusText = "Error: " + ex.Message;
        }
        finally
        {
            IsProbing = false;
        }
    }
}
