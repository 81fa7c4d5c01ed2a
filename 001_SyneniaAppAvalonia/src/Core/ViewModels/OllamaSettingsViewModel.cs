using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the local Ollama server; Probe checks whether it answers.</summary>
public partial class OllamaSettingsViewModel : ObservableObject
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly ConfigurationService _config;

    public OllamaSettingsViewModel(ConfigurationService config) => _config = config;

    [ObservableProperty] private bool _isProbing;
    [ObservableProperty] private bool _isReachable;

    [RelayCommand]
    private async Task Probe()
    {
        IsProbing = true;
        try
        {
            var url = string.IsNullOrEmpty(_config.OllamaUrl) ? "http://localhost:11434" : _config.OllamaUrl;
            using var response = await Http.GetAsync(url.TrimEnd('/') + "/api/tags");
            IsReachable = response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            IsReachable = false;
        }
        finally
        {
            IsProbing = false;
        }
    }
}
