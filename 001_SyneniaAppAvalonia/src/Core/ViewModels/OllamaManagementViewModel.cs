/*
 * Drives the local Ollama page through the server's HTTP API at the configured base address.
 * InitializeAsync is the single refresh path: it reads the version, installed models and loaded
 * models, or clears them all and reports the server unreachable. Pull, keep-alive and create each
 * put their outcome in StatusMessage, call InitializeAsync, and restore that outcome only if the
 * refresh left StatusMessage null, so an unreachable-server message wins. IsPulling keeps pulls
 * from overlapping.
 */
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
    /// <summary>
    /// Sizes of 1 GiB and up show one decimal in GB, smaller ones whole MB: 4,700,000,000 bytes
    /// gives "4.4 GB", 500,000,000 gives "477 MB".
    /// </summary>
    public string SizeDisplay => Size >= 1L << 30 ? $"{Size / (double)(1L << 30):0.0} GB" : $"{Size / (double)(1L << 20):0} MB";
}

/// <summary>Local AI page: the Ollama server's state, installed and loaded models, pulling and keep-alive.</summary>
public partial class OllamaManagementViewModel(ConfigurationService config) : ObservableObject
{
    /// <summary>
    /// With no client timeout, a streamed pull is not cut off; the refresh bounds its own calls
    /// with a token instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    [ObservableProperty] private string _host = "";
    [ObservableProperty] private string? _version;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isPulling;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _pullModelName = "";
    [ObservableProperty] private double _pullProgress;
    [ObservableProperty] private string _createQuantize = "";
    [ObservableProperty] private OllamaModelItem? _createFromModel;
    [ObservableProperty] private string _createModelName = "";
    public ObservableCollection<OllamaModelItem> InstalledModels { get; } = new();
    public ObservableCollection<OllamaModelItem> ActiveModels { get; } = new();
    public IReadOnlyList<string> SuggestedModels { get; } = ["bge-m3", "llama3.2", "qwen2.5", "mistral", "gemma2"];

    private string BaseUrl => config.OllamaBaseUrl;

    [RelayCommand]
    private async Task InitializeAsync()
    {
        Host = BaseUrl;
        IsLoading = true;
        try
        {
            // One five-second token covers all three requests together, not each one; expiry
            // raises an OperationCanceledException that is caught below.
            using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var version = await Http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/api/version", probe.Token);
            Version = version.GetProperty("version").GetString();
            Fill(InstalledModels, await Http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/api/tags", probe.Token));
            Fill(ActiveModels, await Http.GetFromJsonAsync<JsonElement>($"{BaseUrl}/api/ps", probe.Token));
            IsConnected = true;
            // Cleared on success; the commands that call this afterwards rely on this null to put
            // their own result back.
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
        // A missing "size" becomes 0 and a null name an empty string; a missing "name" or "models"
        // throws KeyNotFoundException, which InitializeAsync catches.
        foreach (var m in response.GetProperty("models").EnumerateArray())
            target.Add(new OllamaModelItem(m.GetProperty("name").GetString() ?? "", m.TryGetProperty("size", out var s) ? s.GetInt64() : 0));
    }

    [RelayCommand]
    private Task RefreshAsync() => InitializeAsync();

    /// <summary>Pulls a model, showing the server's streamed progress lines as they come.</summary>
    [RelayCommand]
    private async Task PullModelAsync(string? name)
    {
        name = name?.Trim();
        // A call made while a pull is running is ignored rather than queued.
        if (string.IsNullOrEmpty(name) || IsPulling) return;
        IsPulling = true;
        PullProgress = 0;
        StatusMessage = $"Pulling {name}…";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/api/pull") { Content = JsonContent.Create(new { model = name, stream = true }) };
            // Reading only the headers lets the progress lines be handled as the server streams
            // them, rather than after the whole download.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
            while (await reader.ReadLineAsync() is { } line)
            {
                if (line.Length == 0) continue;
                // Each non-empty line is its own JSON object; one carrying "error" ends the loop
                // with that message.
                var progress = JsonDocument.Parse(line).RootElement;
                if (progress.TryGetProperty("error", out var error))
                {
                    StatusMessage = $"Pull of {name} failed: {error.GetString()}";
                    break;
                }
                var status = progress.GetProperty("status").GetString();
                // Progress changes only on lines with a positive total: completed 250 of total
                // 1000 gives 25, and lines without totals keep the last percentage.
                if (progress.TryGetProperty("total", out var total) && progress.TryGetProperty("completed", out var completed) && total.GetInt64() > 0)
                    PullProgress = 100.0 * completed.GetInt64() / total.GetInt64();
                StatusMessage = status == "success" ? $"{name} pulled." : $"Pulling {name}: {status} {PullProgress:0}%";
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or KeyNotFoundException)
        {
            StatusMessage = $"Pull of {name} failed: {ex.Message}";
        }
        finally
        {
            IsPulling = false;
        }
        // Kept because InitializeAsync clears StatusMessage on success; if the server is
        // unreachable by then, its message stays instead.
        var result = StatusMessage;
        await InitializeAsync();
        StatusMessage ??= result;
    }

    /// <summary>Sets how long each loaded model stays in memory (an Ollama duration such as "30m", or "-1" for permanent).</summary>
    [RelayCommand]
    private async Task SetKeepAliveAsync(string? duration)
    {
        if (string.IsNullOrEmpty(duration)) return;
        // Whole numbers are sent as JSON numbers and anything else as a string: "-1" sends -1,
        // "30m" sends "30m".
        object keepAlive = int.TryParse(duration, out var seconds) ? seconds : duration;
        try
        {
            // A snapshot is iterated, so a refresh that rebuilds ActiveModels during the awaits
            // cannot break the loop.
            foreach (var model in ActiveModels.ToList())
                (await Http.PostAsJsonAsync($"{BaseUrl}/api/generate", new { model = model.Name, keep_alive = keepAlive })).Dispose();
            StatusMessage = $"Keep-alive set to {duration}.";
        }
        catch (HttpRequestException ex)
        {
            StatusMessage = $"Keep-alive not set: {ex.Message}";
        }
        var result = StatusMessage;
        await InitializeAsync();
        StatusMessage ??= result;
    }

    /// <summary>Creates a copy of the chosen installed model under a new name, quantized to <see cref="CreateQuantize"/> when one is chosen.</summary>
    [RelayCommand]
    private async Task CreateModelAsync()
    {
        var name = CreateModelName.Trim();
        if (CreateFromModel is null || name.Length == 0) return;
        StatusMessage = $"Creating {name}…";
        string result;
        try
        {
            using var response = await Http.PostAsJsonAsync($"{BaseUrl}/api/create",
                new { model = name, from = CreateFromModel.Name, quantize = CreateQuantize.Length > 0 ? CreateQuantize : null, stream = false });
            // On a failure status the server's "error" field is read; a body without it, or one
            // that is not JSON, throws and is reported by the catch below.
            result = response.IsSuccessStatusCode ? $"{name} created." : $"Creating {name} failed: {(await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()}";
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException)
        {
            result = $"Creating {name} failed: {ex.Message}";
        }
        // Until this refresh StatusMessage still shows the creating text; a successful refresh
        // clears it so result can take its place.
        await InitializeAsync();
        StatusMessage ??= result;
    }
}
