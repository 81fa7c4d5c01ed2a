using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services.Vault;

namespace Synenia.App.Avalonia.ViewModels.Vault;

/// <summary>Indicator of the vault state, fed by the vault lifecycle service: shows the open vault and lets the
/// user open an existing vault folder or create a new empty one (a subfolder named NewVaultName).</summary>
public partial class VaultIndicatorViewModel : ObservableObject
{
    private readonly VaultLifecycleService _vault;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string? _vaultFolder;
    [ObservableProperty] private string? _vaultName;
    [ObservableProperty] private string _newVaultName = string.Empty;
    [ObservableProperty] private string? _error;

    public VaultIndicatorViewModel(VaultLifecycleService vault)
    {
        _vault = vault;
        _vault.VaultOpened += Refresh;
        _vault.VaultClosing += () => { IsOpen = false; VaultFolder = VaultName = null; };
        Refresh();
    }

    [RelayCommand]
    private async Task OpenExistingAsync()
    {
        var folder = await PickFolderAsync(L.GetString("Vault_Wizard_Open_Headline"));
        if (folder is not null) OpenFolder(folder);
    }

    [RelayCommand]
    private async Task CreateNewAsync()
    {
        if (string.IsNullOrWhiteSpace(NewVaultName))
        {
            Error = L.GetString("Vault_Wizard_Error_NameRequired");
            return;
        }
        var parent = await PickFolderAsync(L.GetString("Vault_Wizard_Create_Headline"));
        if (parent is not null) CreateVault(parent);
    }

    /// <summary>Opens an existing folder as the vault.</summary>
    public void OpenFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            Error = L.GetString("Vault_Wizard_Error_FolderInvalid");
            return;
        }
        Error = null;
        _vault.Open(folder);
    }

    /// <summary>Creates the empty vault folder NewVaultName under parent and opens it; a folder that already holds files is refused.</summary>
    public void CreateVault(string parent)
    {
        try
        {
            var folder = Path.Combine(parent, NewVaultName.Trim());
            if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Error = L.GetString("Vault_Wizard_Error_FolderInvalid");
                return;
            }
            Directory.CreateDirectory(folder);
            NewVaultName = string.Empty;
            OpenFolder(folder);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
    }

    private void Refresh()
    {
        IsOpen = _vault.IsOpen;
        VaultFolder = IsOpen ? _vault.CurrentVaultFolder : null;
        VaultName = VaultFolder is null ? null : Path.GetFileName(VaultFolder.TrimEnd(Path.DirectorySeparatorChar));
    }

    private static Task<string?> PickFolderAsync(string title) =>
        (Application.Current as App)?.Services?.GetService<IFileDialogService>()?.ShowOpenFolderDialogAsync(title)
        ?? Task.FromResult<string?>(null);
}
