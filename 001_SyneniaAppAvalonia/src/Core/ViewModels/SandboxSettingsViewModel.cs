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
