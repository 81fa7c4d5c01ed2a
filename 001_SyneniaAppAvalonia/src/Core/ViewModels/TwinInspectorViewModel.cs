using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.ViewModels;

/// <summary>Twin inspector page: live index counts of the open workspace, sync sources and snapshot diffs.</summary>
public partial class TwinInspectorViewModel : ObservableObject
{
    private readonly SidebarViewModel _sidebar;

    public TwinInspectorViewModel(SidebarViewModel sidebar)
    {
        _sidebar = sidebar;
        sidebar.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SidebarViewModel.CurrentProjectPath)) WorkspacePath = _sidebar.CurrentProjectPath;
        };
        WorkspacePath = sidebar.CurrentProjectPath;
    }

    public ObservableCollection<TwinSyncSourceRow> SyncSources { get; } = new();
    public ObservableCollection<TwinSnapshotRow> SnapshotRows { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWorkspace))]
    private string? _workspacePath;

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private TwinLiveStats? _live;
    [ObservableProperty] private int _activeRoutineCount;
    [ObservableProperty] private int _graphRoutineCount;
    [ObservableProperty] private TwinSnapshotRow? _selectedBefore;
    [ObservableProperty] private TwinSnapshotRow? _selectedAfter;
    [ObservableProperty] private TwinSnapshotDiff? _diff;

    public bool HasWorkspace => !string.IsNullOrEmpty(WorkspacePath);

    private string? SnapshotFile => HasWorkspace ? Path.Combine(WorkspacePath!, ".synenia", "twin-snapshots.json") : null;

    partial void OnWorkspacePathChanged(string? value)
    {
        SnapshotRows.Clear();
        SelectedBefore = SelectedAfter = null;
        if (SnapshotFile is { } file && File.Exists(file))
            foreach (var s in JsonSerializer.Deserialize<List<TwinSnapshotRow>>(File.ReadAllText(file)) ?? new())
                SnapshotRows.Add(s);
    }

    partial void OnSelectedBeforeChanged(TwinSnapshotRow? value) => UpdateDiff();
    partial void OnSelectedAfterChanged(TwinSnapshotRow? value) => UpdateDiff();

    private void UpdateDiff() =>
        Diff = SelectedBefore is { } b && SelectedAfter is { } a && !ReferenceEquals(a, b) ? new TwinSnapshotDiff(b, a) : null;

    private void SaveSnapshots()
    {
        if (SnapshotFile is not { } file) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(SnapshotRows.ToList()));
    }

    [RelayCommand]
    private void CaptureSnapshot() => throw new NotImplementedException();

    [RelayCommand]
    private void DeleteSnapshot(TwinSnapshotRow snapshot)
    {
        if (ReferenceEquals(SelectedBefore, snapshot)) SelectedBefore = null;
        if (ReferenceEquals(SelectedAfter, snapshot)) SelectedAfter = null;
        SnapshotRows.Remove(snapshot);
        SaveSnapshots();
    }
}
