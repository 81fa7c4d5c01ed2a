namespace Synenia.App.Core.Services.Vault;

/// <summary>Tracks the open vault (a folder) and tells listeners when one opens or is about to close.</summary>
public class VaultLifecycleService
{
    private string? _folder;

    public event Action? VaultOpened;
    public event Action? VaultClosing;

    public bool IsOpen => _folder is not null;

    public string CurrentVaultFolder => _folder ?? throw new InvalidOperationException("No vault is open.");

    public void Open(string folder)
    {
        if (IsOpen) Close();
        _folder = Path.GetFullPath(folder);
        VaultOpened?.Invoke();
    }

    public void Close()
    {
        if (!IsOpen) return;
        VaultClosing?.Invoke();
        _folder = null;
    }
}
