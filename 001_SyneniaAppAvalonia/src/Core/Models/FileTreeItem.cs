using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Models;

/// <summary>One file or folder of the project tree.</summary>
public partial class FileTreeItem : ObservableObject
{
    /// <summary>The folders a project's tree and file lists leave out.</summary>
    public static readonly string[] SkippedFolders = [".git", "node_modules", ".synenia"];

    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public ObservableCollection<FileTreeItem> Children { get; } = new();
    public string FileSizeDisplay { get; init; } = "";
    public string ModifiedDateDisplay { get; init; } = "";
    public bool HasContent { get; init; }

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isExpanded;

    public bool IsPdf => !IsDirectory && FullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    public string IconKind => IsDirectory ? "Folder" : Path.GetExtension(FullPath).ToLowerInvariant() switch
    {
        ".md" or ".markdown" => "LanguageMarkdownOutline",
        ".pdf" => "FilePdfBox",
        ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp" or ".bmp" => "FileImageOutline",
        ".canvas" => "Draw",
        ".xml" or ".html" or ".htm" => "FileCodeOutline",
        _ => "FileDocumentOutline",
    };

    /// <summary>Builds the tree of a folder: folders first, then files, each by name; .git, node_modules and the
    /// project's .synenia folder are left out. With a filter only the files it accepts (and the folders holding them) are kept.</summary>
    public static FileTreeItem FromDirectory(string path, Func<string, bool>? include = null)
    {
        var dir = new DirectoryInfo(path);
        var children = new List<FileTreeItem>();
        foreach (var sub in dir.EnumerateDirectories().Where(d => !SkippedFolders.Contains(d.Name)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            if (FromDirectory(sub.FullName, include) is var child && (include == null || child.Children.Count > 0))
                children.Add(child);
        foreach (var file in dir.EnumerateFiles().Where(f => include == null || include(f.FullName)).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            children.Add(new FileTreeItem
            {
                Name = file.Name,
                FullPath = file.FullName,
                FileSizeDisplay = FormatSize(file.Length),
                ModifiedDateDisplay = file.LastWriteTime.ToString("dd.MM.yyyy"),
                HasContent = file.Length > 0,
            });
        var item = new FileTreeItem { Name = dir.Name, FullPath = dir.FullName, IsDirectory = true, HasContent = children.Count > 0 };
        foreach (var c in children) item.Children.Add(c);
        return item;
    }

    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / (1024.0 * 1024):0.#} MB",
    };
}
