using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the SwissTrustLayer; IsEnabled shows the seal entries in the main window.</summary>
public partial class SwissTrustLayerSettingsViewModel : ObservableObject
{
    private readonly ConfigurationService _config;

    public SwissTrustLayerSettingsViewModel(ConfigurationService config)
    {
        _config = config;
        _isEnabled = bool.TryParse(config.GetSetting("SwissTrustLayer:Enabled"), out var enabled) && enabled;
    }

    [ObservableProperty] private bool _isEnabled;

    partial void OnIsEnabledChanged(bool value) => _config.UpdateSetting("SwissTrustLayer:Enabled", value.ToString());
}
