using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Messages;
using Synenia.App.Core.Models;

namespace Synenia.App.Core.ViewModels;

/// <summary>The shell's sidebar: the open project's file tree, its collapsed state and the tree's context actions.</summary>
public partial class SidebarViewModel : ObservableObject, IDisposable
{
    private readonly IFileDialogService _fileDialogs;

    public SidebarViewModel(IFileDialogService fileDialogs) => _fileDialogs = fileDialogs;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidebarVisible))]
    private bool _isSidebarCollapsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectOpen))]
    private string? _currentProjectPath;

    [ObservableProperty]
    private ObservableCollection<FileTreeItem> _fileTree = new();

    [ObservableProperty]
    private FileTreeItem? _selectedFileItem;

    /// <summary>The open project's search box, hits, tags and bookmarks; the Projects view model fills them.</summary>
    [ObservableProperty]
    private string _searchQuery = "";

    [ObservableProperty]
    private ObservableCollection<SearchHit> _searchResults = new();

    [ObservableProperty]
    private ObservableCollection<TagInfo> _tags = new();

    [ObservableProperty]
    private ObservableCollection<Bookmark> _bookmarks = new();

    public bool IsSidebarVisible => !IsSidebarCollapsed;
    public bool IsProjectOpen => !string.IsNullOrEmpty(CurrentProjectPath);

    /// <summary>Raised with the file's path when a file (not a folder) is selected in the tree, a search hit or a bookmark.</summary>
    public event Action<string>? FileSelected;

    /// <summary>Raised with the tag's name when a tag chip is clicked.</summary>
    public event Action<string>? TagSelected;

    partial void OnSelectedFileItemChanged(FileTreeItem? value)
    {
        if (value is { IsDirectory: false }) OpenFile(value.FullPath);
    }

    /// <summary>Opens a file in the editor and tells the shell to switch to it.</summary>
    private void OpenFile(string path)
    {
        FileSelected?.Invoke(path);
        WeakReferenceMessenger.Default.Send(new SidebarFileSelectedMessage(path));
    }

    [RelayCommand]
    private void RevealInExplorer(FileTreeItem? item)
    {
        if (item is null) return;
        var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo("explorer", $"/select,\"{item.FullPath}\"")
            : OperatingSystem.IsMacOS() ? new ProcessStartInfo("open", $"-R \"{item.FullPath}\"")
            : new ProcessStartInfo("xdg-open", $"\"{(item.IsDirectory ? item.FullPath : Path.GetDirectoryName(item.FullPath))}\"");
        psi.UseShellExecute = false;
        Process.Start(psi);
    }

    /// <summary>Saves a copy of the file into a folder the user picks.</summary>
    [RelayCommand]
    private async Task DownloadFile(FileTreeItem? item)
    {
        if (item is null || item.IsDirectory) return;
        var target = await _fileDialogs.ShowOpenFolderDialogAsync(L.GetString("Sidebar_Download"));
        if (target != null) File.Copy(item.FullPath, Path.Combine(target, item.Name), overwrite: true);
    }

    /// <summary>Zips the folder into "name.zip" inside a folder the user picks.</summary>
    [RelayCommand]
    private async Task ZipAndDownloadFolder(FileTreeItem? item)
    {
        if (item is null || !item.IsDirectory) return;
        var target = await _fileDialogs.ShowOpenFolderDialogAsync(L.GetString("Sidebar_ZipAndDownload"));
        if (target == null) return;
        var zip = Path.Combine(target, item.Name + ".zip");
        File.Delete(zip);
        await Task.Run(() => ZipFile.CreateFromDirectory(item.FullPath, zip));
    }

    [RelayCommand]
    private void OpenSearchResult(SearchHit? hit)
    {
        if (hit != null) OpenFile(hit.FilePath);
    }

    [RelayCommand]
    private void SelectTag(TagInfo? tag)
    {
        if (tag != null) TagSelected?.Invoke(tag.FullTag);
    }

    [RelayCommand]
    private void OpenBookmark(Bookmark? bookmark)
    {
        if (bookmark != null) OpenFile(bookmark.FilePath);
    }

    public void Dispose()
    {
        FileSelected = null;
        TagSelected = null;
        FileTree.Clear();
    }
}
