using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.RestApi;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the REST APIs the agent may call; the list is kept in the configuration.</summary>
public partial class RestApiSettingsViewModel : ObservableObject
{
    private const string ApisKey = "RestApi:Apis";
    private readonly ConfigurationService _config;

    public RestApiSettingsViewModel(ConfigurationService config)
    {
        _config = config;
        Apis = new(JsonSerializer.Deserialize<List<RestApiEntry>>(config.GetSetting(ApisKey) ?? "[]") ?? new());
    }

    public ObservableCollection<RestApiEntry> Apis { get; }

    [ObservableProperty] private string _statusText = "";

    /// <summary>Adds the imported APIs to the list, or replaces the list with them.</summary>
    public Task AppendImportedAsync(ImportResult result, bool replaceExisting)
    {
        if (replaceExisting) Apis.Clear();
        foreach (var api in result.Apis) Apis.Add(api);
        _config.UpdateSetting(ApisKey, JsonSerializer.Serialize(Apis));
        StatusText = L.GetString("OpenApi_Status_Imported", result.Apis.Count, result.Title);
        return Task.CompletedTask;
    }
}
