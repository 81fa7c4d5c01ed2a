/*
 * Shows the open workspace's index counts, routine counts and configured mail and Slack accounts,
 * plus a list of stored count snapshots. Live figures are recomputed on a project switch, on each
 * completed indexing run (posted to the UI thread) and right before a capture. RefreshLive also
 * keeps the loaded index in _index, which CaptureSnapshot reads for its label and predicate
 * tallies. Snapshots are kept newest first and rewritten to .synenia/twin-snapshots.json after
 * each capture or delete. Picking two different snapshots builds a diff.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Knowledge;
using Synenia.Engine.Routines;

namespace Synenia.App.Core.ViewModels;

/// <summary>Twin inspector page: live index counts of the open workspace, sync sources and snapshot diffs.</summary>
public partial class TwinInspectorViewModel : ObservableObject
{
    private readonly SidebarViewModel _sidebar;
    private readonly IndexingService _indexing;
    private readonly ConfigurationService _config;
    private readonly RoutineEngine _routines;

    public TwinInspectorViewModel(SidebarViewModel sidebar, IndexingService indexing, IDispatcherService dispatcher,
        ConfigurationService config, RoutineEngine routines)
    {
        _sidebar = sidebar;
        _indexing = indexing;
        _config = config;
        _routines = routines;
        // A finished indexing run changes the live counts.
        indexing.StatusChanged += s =>
        {
            // Only a completed run changes the counts; other statuses are ignored.
            if (s == IndexStatus.Completed) dispatcher.RunOnUI(RefreshLive);
        };
        sidebar.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SidebarViewModel.CurrentProjectPath)) WorkspacePath = _sidebar.CurrentProjectPath;
        };
        // With no project the setter sees no change, so nothing is loaded and Live stays null
        // until a path arrives.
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

    /// <summary>
    /// Null without a workspace, which makes loading skip and saving a no-op.
    /// </summary>
    private string? SnapshotFile => HasWorkspace ? Path.Combine(WorkspacePath!, ".synenia", "twin-snapshots.json") : null;

    partial void OnWorkspacePathChanged(string? value)
    {
        SnapshotRows.Clear();
        // Clearing both selections also clears Diff through their change handlers.
        SelectedBefore = SelectedAfter = null;
        // Read with default options, matching the PascalCase names that SaveSnapshots writes.
        if (SnapshotFile is { } file && File.Exists(file))
            foreach (var s in JsonSerializer.Deserialize<List<TwinSnapshotRow>>(File.ReadAllText(file)) ?? new())
                SnapshotRows.Add(s);
        RefreshLive();
    }

    /// <summary>
    /// The index loaded by the last RefreshLive; null without a workspace or when loading yields
    /// none.
    /// </summary>
    private ProjectIndex? _index;

    private void RefreshLive()
    {
        ActiveRoutineCount = _routines.Routines.Count(r => _routines.IsRunning(r.Id));
        // Counts routines whose trigger starts with "graph." in any case; routines with no trigger
        // are not counted.
        GraphRoutineCount = _routines.Routines.Count(r => r.Trigger?.StartsWith("graph.", StringComparison.OrdinalIgnoreCase) == true);
        // The configured mail and Slack accounts are the sources synchronised into the workspace.
        SyncSources.Clear();
        foreach (var a in MailAccountsViewModel.Load(_config))
            SyncSources.Add(new TwinSyncSourceRow(a.DisplayName ?? "", a.Email ?? ""));
        // The setting holds a JSON array and reads as empty when absent; a missing DisplayName
        // shows as an empty string.
        foreach (var a in JsonNode.Parse(_config.GetSetting("Slack:Accounts") ?? "[]")!.AsArray())
            SyncSources.Add(new TwinSyncSourceRow((string?)a?["DisplayName"] ?? "", "Slack"));
        _index = HasWorkspace ? _indexing.Load(WorkspacePath!) : null;
        if (_index is null)
        {
            Live = null;
            return;
        }
        // Materialised once, because the stats read them several times.
        var entities = _index.Entities.ToList();
        var relations = _index.Relations.ToList();
        // Embeddings are chunks with a non-empty vector. Distinct entity names and predicates
        // ignore case; distinct labels do not.
        Live = new TwinLiveStats(_index.Files.Count, _index.Chunks.Count(), _index.Chunks.Count(c => c.Embedding.Length > 0), entities.Count,
            entities.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count(), relations.Count,
            entities.Select(e => e.Label).Distinct().Count(), relations.Select(r => r.Predicate).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    partial void OnSelectedBeforeChanged(TwinSnapshotRow? value) => UpdateDiff();
    partial void OnSelectedAfterChanged(TwinSnapshotRow? value) => UpdateDiff();

    /// <summary>
    /// A diff needs two selections that are not the same snapshot.
    /// </summary>
    private void UpdateDiff() =>
        Diff = SelectedBefore is { } b && SelectedAfter is { } a && !ReferenceEquals(a, b) ? new TwinSnapshotDiff(b, a) : null;

    private void SaveSnapshots()
    {
        if (SnapshotFile is not { } file) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(SnapshotRows.ToList()));
    }

    [RelayCommand]
    private void CaptureSnapshot()
    {
        // Refreshes first, so the snapshot matches the current index and _index is up to date.
        RefreshLive();
        if (_index is null || Live is null) return;
        // Labels are grouped exactly; predicates are grouped ignoring case, each keyed by the
        // first spelling met.
        var snapshot = new TwinSnapshotRow
        {
            CapturedAt = DateTime.UtcNow,
            FileCount = Live.FileCount,
            EmbeddingCount = Live.EmbeddingCount,
            EntityCount = Live.EntityCount,
            EntityDistinctCount = Live.EntityDistinctCount,
            RelationCount = Live.RelationCount,
            EntityLabels = _index.Entities.GroupBy(e => e.Label).ToDictionary(g => g.Key, g => g.Count()),
            RelationPredicates = _index.Relations.GroupBy(r => r.Predicate, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count())
        };
        // Inserted at the front, so the list and the file stay newest first.
        SnapshotRows.Insert(0, snapshot);
        SaveSnapshots();
        StatusMessage = snapshot.Display;
    }

    [RelayCommand]
    private void DeleteSnapshot(TwinSnapshotRow snapshot)
    {
        // Selections pointing at the deleted row are cleared first, which drops any diff built on
        // it.
        if (ReferenceEquals(SelectedBefore, snapshot)) SelectedBefore = null;
        if (ReferenceEquals(SelectedAfter, snapshot)) SelectedAfter = null;
        SnapshotRows.Remove(snapshot);
        SaveSnapshots();
    }
}
