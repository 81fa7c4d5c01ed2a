using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Models;

/// <summary>One open file in the editor's tab strip.</summary>
public partial class FileTab : ObservableObject
{
    public FileTab(string filePath) => FilePath = filePath;

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _hasUnsavedChanges;

    /// <summary>The tab's edited text while it has unsaved changes, shown again when the tab is activated.</summary>
    public string? UnsavedText { get; set; }
}
