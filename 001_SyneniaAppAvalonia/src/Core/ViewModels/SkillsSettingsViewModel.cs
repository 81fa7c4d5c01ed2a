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
