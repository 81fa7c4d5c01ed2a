namespace Synenia.App.Core.Services.Vault;

/// <summary>Tracks the open vault (a folder) and tells listeners when one opens or is about to close.
/// The folder last opened is kept in settings ("Vault:Folder") and opened again when the service starts.</summary>
public class VaultLifecycleService
{
    private const string FolderSetting = "Vault:Folder";
    private readonly ConfigurationService _config;
    private string? _folder;

    public VaultLifecycleService(ConfigurationService config)
    {
        _config = config;
        // Nothing listens yet while the service is built, so the vault kept in settings opens without an event.
        var kept = config.GetSetting(FolderSetting);
        if (!string.IsNullOrEmpty(kept) && Directory.Exists(kept)) _folder = kept;
    }

    public event Action? VaultOpened;
    public event Action? VaultClosing;

    public bool IsOpen => _folder is not null;

    public string CurrentVaultFolder => _folder ?? throw new InvalidOperationException("No vault is open.");

    public void Open(string folder)
    {
        if (IsOpen) Close();
        _folder = Path.GetFullPath(folder);
        _config.UpdateSetting(FolderSetting, _folder);
        VaultOpened?.Invoke();
    }

    public void Close()
    {
        if (!IsOpen) return;
        VaultClosing?.Invoke();
        _folder = null;
    }
}
