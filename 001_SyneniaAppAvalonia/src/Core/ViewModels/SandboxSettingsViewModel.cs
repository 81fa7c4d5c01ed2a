using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the sandbox: domains and programs the agent may reach, kept in the configuration.</summary>
public partial class SandboxSettingsViewModel : ObservableObject
{
    public SandboxSettingsViewModel(ConfigurationService config)
    {
        AllowedDomains = new(config, "Sandbox:AllowedDomains");
        AllowedApps = new(config, "Sandbox:AllowedApps");
    }

    public SettingsList AllowedDomains { get; }
    public SettingsList AllowedApps { get; }

    /// <summary>The domain and the program typed in the add boxes.</summary>
    [ObservableProperty] private string _newDomain = "";
    [ObservableProperty] private string _newApp = "";

    [RelayCommand]
    private void AddAllowedDomain()
    {
        if (AllowedDomains.TryAdd(NewDomain)) NewDomain = "";
    }

    [RelayCommand]
    private void AddAllowedApp()
    {
        if (AllowedApps.TryAdd(NewApp)) NewApp = "";
    }

    [RelayCommand]
    private void RemoveAllowedDomain(string? value) => AllowedDomains.TryRemove(value);

    [RelayCommand]
    private void RemoveAllowedApp(string? value) => AllowedApps.TryRemove(value);
}
