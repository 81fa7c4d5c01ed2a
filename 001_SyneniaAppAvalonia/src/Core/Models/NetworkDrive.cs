using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Models;

/// <summary>A network drive or share whose files are indexed.</summary>
public sealed partial class NetworkDrive : ObservableObject
{
    public string ConnectionName { get; set; } = "";
    public string DrivePath { get; set; } = "";
    /// <summary>Where a sync copies the share's files to.</summary>
    public string LocalFolder { get; set; } = "";
    [ObservableProperty] private bool _syncEnabled;
    [ObservableProperty] private string? _displaySyncStatus;
    public string ProcessingMode { get; set; } = "Local";
    public string EmbeddingMode { get; set; } = "Local";
    [ObservableProperty] private int _totalFilesIndexed;
    [ObservableProperty] private int _totalFoldersIndexed;
    public List<string> FileExtensions { get; set; } = new();
    /// <summary>Top-level folders of the share to sync; null means all, empty none.</summary>
    public List<string>? SelectedFolders { get; set; }
}

/// <summary>A folder pick row: a top-level folder of the share and whether it is synced.</summary>
public sealed partial class NetworkDriveFolder : ObservableObject
{
    public string Name { get; set; } = "";
    [ObservableProperty] private bool _isSelected = true;
}
