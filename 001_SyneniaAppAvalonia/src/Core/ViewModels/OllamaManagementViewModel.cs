using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>A model known to the Ollama server.</summary>
public sealed record OllamaModelItem(string Name, long Size)
{
    public string SizeDisplay => Size >= 1L << 30 ? $"{Size / (double)(1L << 30):0.0} GB" : $"{Size / (double)(1L << 20):0} MB";
}

/// <summary>Local AI page: the Ollama server's state, installed and loaded models, pulling and keep-alive.</summary>
public partial class OllamaManagementViewModel(ConfigurationService config) : ObservableObject
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    [ObservableProperty] private string _host = "";
    [ObservableProperty] private string? _version;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isPulling;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _pullModelName = "";
    [ObservableProperty] private string _createQuantize = "";
    public ObservableCollection<OllamaModelItem> InstalledModels { get; } = new();
    public ObservableCollection<OllamaModelItem> ActiveModels { get; } = new();
    public IReadOnlyList<string> SuggestedModels { get; } = ["bge-m3", "llama3.2", "qwen2.5", "mistral", "gemma2"];

    private string BaseUrl => (string.IsNullOrWhiteSpace(config.OllamaUrl) ? "http://localhost:11434" : config.OllamaUrl).TrimEnd('/');

    [RelayCommand]
    private async Task InitializeAsync()
    {
        Host = BaseUrl;
        IsLoading = true;
        try
        {
            using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var version = await Http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/api/version", probe.Token);
            Version = version.GetProperty("version").GetString();
            Fill(InstalledModels, await Http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/api/tags", probe.Token));
            Fill(ActiveModels, await Http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/api/ps", probe.Token));
            IsConnected = true;
            StatusMessage = null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            IsConnected = false;
            Version = null;
            InstalledModels.Clear();
            ActiveModels.Clear();
            StatusMessage = $"Ollama is not reachable at {BaseUrl}.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static void Fill(ObservableCollection<OllamaModelItem> target, JsonElement response)
    {
        target.Clear();
        foreach (var m in response.GetProperty("models").EnumerateArray())
            target.Add(new OllamaModelItem(m.GetProperty("name").GetString() ?? "", m.TryGetProperty("size", out var s) ? s.GetInt64() : 0));
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    [RelayCommand]
    private async Task PullModelAsync(string? name)
    {
        name = name?.Trim();
        if (string.IsNullOrEmpty(name) || IsPulling) return;
        IsPulling = true;
        StatusMessage = $"Pulling {name}…";
        try
        {
            using var response = await Http.PostAsJsonAsync($"{BaseUrl}/api/pull", new { model = name, stream = false });
            StatusMessage = response.IsSuccessStatusCode ? $"{name} pulled." : $"Pull of {name} failed: {await response.Content.ReadAsStringAsync()}";
        }
        catch (HttpRequestException ex)
        {
            StatusMessage = $"Pull of {name} failed: {ex.Message}";
        }
        finally
        {
            IsPulling = false;
        }
        await InitializeAsync();
    }

    /// <summary>Sets how long each loaded model stays in memory (an Ollama duration such as "30m", or "-1" for permanent).</summary>
    [RelayCommand]
    private async Task SetKeepAliveAsync(string? duration)
    {
        if (string.IsNullOrEmpty(duration)) return;
        object keepAlive = int.TryParse(duration, out var seconds) ? seconds : duration;
        try
        {
            foreach (var model in ActiveModels.ToList())
                (await Http.PostAsJsonAsync($"{BaseUrl}/api/generate", new { model = model.Name, keep_alive = keepAlive })).Dispose();
            StatusMessage = $"Keep-alive set to {duration}.";
        }
        catch (HttpRequestException ex)
        {
            StatusMessage = $"Keep-alive not set: {ex.Message}";
        }
        await InitializeAsync();
    }
}
