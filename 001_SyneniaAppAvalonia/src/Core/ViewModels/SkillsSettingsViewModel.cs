using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for skill catalogue sources and trusted sources, kept in the configuration.</summary>
public partial class SkillsSettingsViewModel : ObservableObject
{
    private readonly ConfigurationService _config;

    public SkillsSettingsViewModel(ConfigurationService config)
    {
        _config = config;
        CatalogSources = new(JsonSerializer.Deserialize<List<string>>(config.GetSetting("Skills:CatalogSources") ?? "[]") ?? new());
        TrustedSources = new(JsonSerializer.Deserialize<List<string>>(config.GetSetting("Skills:TrustedSources") ?? "[]") ?? new());
    }

    public ObservableCollection<string> CatalogSources { get; }
    public ObservableCollection<string> TrustedSources { get; }

    /// <summary>The sources typed in the add boxes.</summary>
    [ObservableProperty] private string _newCatalogSource = "";
    [ObservableProperty] private string _newTrustedSource = "";

    [RelayCommand]
    private void AddCatalogSource()
    {
        if (Add(CatalogSources, NewCatalogSource, "Skills:CatalogSources")) NewCatalogSource = "";
    }

    [RelayCommand]
    private void AddTrustedSource()
    {
        if (Add(TrustedSources, NewTrustedSource, "Skills:TrustedSources")) NewTrustedSource = "";
    }

    private bool Add(ObservableCollection<string> list, string value, string key)
    {
        value = value.Trim();
        if (value.Length == 0 || list.Contains(value)) return false;
        list.Add(value);
        _config.UpdateSetting(key, JsonSerializer.Serialize(list));
        return true;
    }

    [RelayCommand]
    private void RemoveCatalogSource(string? source)
    {
        if (source != null && CatalogSources.Remove(source))
            _config.UpdateSetting("Skills:CatalogSources", JsonSerializer.Serialize(CatalogSources));
    }

    [RelayCommand]
    private void RemoveTrustedSource(string? source)
    {
        if (source != null && TrustedSources.Remove(source))
            _config.UpdateSetting("Skills:TrustedSources", JsonSerializer.Serialize(TrustedSources));
    }
}
