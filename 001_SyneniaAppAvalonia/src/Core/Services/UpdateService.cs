using System.Reflection;
using Serilog;
using Synenia.App.Core.Abstractions;
using Velopack;

namespace Synenia.App.Core.Services;

/// <summary>Checks the Velopack feed set in "Update:Url" for a newer release, downloads it and restarts into it.</summary>
public class UpdateService : IDisposable
{
    private static readonly ILogger _logger = Log.ForContext<UpdateService>();
    private readonly UpdateManager? _manager;
    private Timer? _timer;
    private UpdateInfo? _update;

    public UpdateService(ConfigurationService config)
    {
        var url = config.GetSetting("Update:Url");
        // Without a URL _manager stays null, and checks and downloads do nothing.
        if (!string.IsNullOrWhiteSpace(url)) _manager = new UpdateManager(url);
        // Velopack's version when installed, else the entry assembly's three-part version (e.g.
        // "1.4.2"), else "0.0.0".
        CurrentVersion = _manager?.CurrentVersion?.ToString()
            ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public event Action<bool>? UpdateAvailabilityChanged;
    public event Action<string>? UpdateStatusChanged;
    public event Action<int>? DownloadProgressChanged;

    public string CurrentVersion { get; }
    public string? NewVersion => _update?.TargetFullRelease.Version.ToString();
    public bool UpdateAvailable => _update is not null;

    public async Task CheckForUpdateAsync()
    {
        // IsInstalled is false when the app was not installed through Velopack, e.g. when run from
        // a build folder.
        if (_manager is null || !_manager.IsInstalled)
        {
            _logger.Information("Update check skipped: no update feed configured or app not installed");
            UpdateStatusChanged?.Invoke(L.GetString("Update_StatusNotChecked"));
            return;
        }
        UpdateStatusChanged?.Invoke(L.GetString("Update_Checking"));
        try
        {
            // Null means no newer release. On an exception this assignment is skipped, so the
            // result of the last successful check stays.
            _update = await _manager.CheckForUpdatesAsync();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Update check failed");
            UpdateStatusChanged?.Invoke(L.GetString("Update_CheckFailed"));
            return;
        }
        UpdateStatusChanged?.Invoke(_update is null ? L.GetString("Update_UpToDate") : L.GetString("Update_Available", NewVersion!));
        UpdateAvailabilityChanged?.Invoke(_update is not null);
    }

    public void StartPeriodicChecks()
    {
        // ??= keeps repeated calls from creating more timers. The first check runs after four
        // hours, not at once. The callback runs on a thread-pool thread, so the events are raised
        // there.
        _timer ??= new Timer(_ => _ = CheckForUpdateAsync(), null, TimeSpan.FromHours(4), TimeSpan.FromHours(4));
    }

    public async Task DownloadAndApplyAsync()
    {
        if (_manager is null || _update is null) return;
        try
        {
            UpdateStatusChanged?.Invoke(L.GetString("Update_Downloading", NewVersion!));
            // The progress callback passes a percentage, 0 to 100.
            await _manager.DownloadUpdatesAsync(_update, p => DownloadProgressChanged?.Invoke(p));
            UpdateStatusChanged?.Invoke(L.GetString("Update_Installing"));
            // On success this exits the process and restarts into the new version.
            _manager.ApplyUpdatesAndRestart(_update);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Update failed");
            UpdateStatusChanged?.Invoke(L.GetString("Update_Failed"));
        }
    }

    public void Dispose() => _timer?.Dispose();
}
