using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Avalonia.ViewModels.Vault;

/// <summary>Settings panel for the vault licence.</summary>
public partial class VaultLicenseSettingsViewModel : ObservableObject
{
}
