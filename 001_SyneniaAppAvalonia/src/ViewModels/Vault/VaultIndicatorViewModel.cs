using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Services.Vault;

namespace Synenia.App.Avalonia.ViewModels.Vault;

/// <summary>Indicator of the vault state, fed by the vault lifecycle service.</summary>
public partial class VaultIndicatorViewModel : ObservableObject
{
    private readonly VaultLifecycleService _vault;

    public VaultIndicatorViewModel(VaultLifecycleService vault) => _vault = vault;
}
