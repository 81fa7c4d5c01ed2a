using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the sandbox: domains and programs the agent may reach, kept in the configuration.</summary>
public partial class SandboxSettingsViewModel : ObservableObject
{
    private readonly ConfigurationService _config;

    public SandboxSettingsViewModel(ConfigurationService config)
    {
        _config = config;
        AllowedDomains = new(JsonSerializer.Deserialize<List<string>>(config.GetSetting("Sandbox:AllowedDomains") ?? "[]") ?? new());
        AllowedApps = new(JsonSerializer.Deserialize<List<string>>(config.GetSetting("Sandbox:AllowedApps") ?? "[]") ?? new());
    }

    public ObservableCollection<string> AllowedDomains { get; }
    public ObservableCollection<string> AllowedApps { get; }

    /// <summary>The domain and the program typed in the add boxes.</summary>
    [ObservableProperty] private string _newDomain = "";
    [ObservableProperty] private string _newApp = "";

    [RelayCommand]
    private void AddAllowedDomain()
    {
        if (Add(AllowedDomains, NewDomain, "Sandbox:AllowedDomains")) NewDomain = "";
    }

    [RelayCommand]
    private void AddAllowedApp()
    {
        if (Add(AllowedApps, NewApp, "Sandbox:AllowedApps")) NewApp = "";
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
    private void RemoveAllowedDomain(string? value)
    {
        if (value != null && AllowedDomains.Remove(value))
            _config.UpdateSetting("Sandbox:AllowedDomains", JsonSerializer.Serialize(AllowedDomains));
    }

    [RelayCommand]
    private void RemoveAllowedApp(string? value)
    {
        if (value != null && AllowedApps.Remove(value))
            _config.UpdateSetting("Sandbox:AllowedApps", JsonSerializer.Serialize(AllowedApps));
    }
}
