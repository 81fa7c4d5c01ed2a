namespace Synenia.App.Core.Models;

/// <summary>A project folder in the recent list: name, path, Markdown file count, size and last opening.</summary>
public class RecentProject
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public int FileCount { get; init; }
    public string FolderSizeDisplay { get; init; } = "";
    public DateTime LastOpened { get; init; }
}
