using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Models;

namespace Synenia.App.Core.ViewModels;

/// <summary>The shell's sidebar: the open project's file tree, its collapsed state and the tree's context actions.</summary>
public partial class SidebarViewModel : ObservableObject, IDisposable
{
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

    public bool IsSidebarVisible => !IsSidebarCollapsed;
    public bool IsProjectOpen => !string.IsNullOrEmpty(CurrentProjectPath);

    /// <summary>Raised when a file (not a folder) is selected in the tree.</summary>
    public event Action<FileTreeItem>? FileSelected;

    partial void OnSelectedFileItemChanged(FileTreeItem? value)
    {
        if (value is { IsDirectory: false }) FileSelected?.Invoke(value);
    }

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarCollapsed = !IsSidebarCollapsed;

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

    [RelayCommand]
    private void DownloadFile(FileTreeItem? item) => throw new NotImplementedException();

    [RelayCommand]
    private void ZipAndDownloadFolder(FileTreeItem? item) => throw new NotImplementedException();

    [RelayCommand]
    private void OpenSearchResult(object? hit) => throw new NotImplementedException();

    [RelayCommand]
    private void SelectTag(object? tag) => throw new NotImplementedException();

    [RelayCommand]
    private void OpenBookmark(object? bookmark) => throw new NotImplementedException();

    public void Dispose()
    {
        FileSelected = null;
        FileTree.Clear();
    }
}
