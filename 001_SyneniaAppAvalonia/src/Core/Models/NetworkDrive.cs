namespace Synenia.App.Core.Models;

/// <summary>A network drive or share whose files are indexed.</summary>
public sealed class NetworkDrive
{
    public string ConnectionName { get; set; } = "";
    public string DrivePath { get; set; } = "";
    public bool SyncEnabled { get; set; }
    public string? DisplaySyncStatus { get; set; }
    public string ProcessingMode { get; set; } = "Local";
    public string EmbeddingMode { get; set; } = "Local";
    public int TotalFilesIndexed { get; set; }
    public int TotalFoldersIndexed { get; set; }
    public List<string> FileExtensions { get; set; } = new();
}
