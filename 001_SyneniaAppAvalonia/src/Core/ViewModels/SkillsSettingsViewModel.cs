/*
 * Holds two configuration-backed source lists, catalogue sources and trusted sources, each a
 * SettingsList bound to its own key. The add commands pass the typed text to TryAdd and clear the
 * box only on success, so rejected input stays for correction. The remove commands pass the chosen
 * entry to TryRemove.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for skill catalogue sources and trusted sources, kept in the configuration.</summary>
public partial class SkillsSettingsViewModel : ObservableObject
{
    public SkillsSettingsViewModel(ConfigurationService config)
    {
        CatalogSources = new(config, "Skills:CatalogSources");
        TrustedSources = new(config, "Skills:TrustedSources");
    }

    public SettingsList CatalogSources { get; }
    public SettingsList TrustedSources { get; }

    /// <summary>The sources typed in the add boxes.</summary>
    [ObservableProperty] private string _newCatalogSource = "";
    [ObservableProperty] private string _newTrustedSource = "";

    [RelayCommand]
    private void AddCatalogSource()
    {
        if (CatalogSources.TryAdd(NewCatalogSource)) NewCatalogSource = "";
    }

    [RelayCommand]
    private void AddTrustedSource()
    {
        if (TrustedSources.TryAdd(NewTrustedSource)) NewTrustedSource = "";
    }

    [RelayCommand]
    private void RemoveCatalogSource(string? source) => CatalogSources.TryRemove(source);

    [RelayCommand]
    private void RemoveTrustedSource(string? source) => TrustedSources.TryRemove(source);
}
