using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Core.Messages;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.ViewModels.Pages;

/// <summary>Knowledge twin page: the twin cards, the knowledge docs entries and the keyboard-driven twin browser.</summary>
public partial class KnowledgeTwinPageViewModel : ObservableObject
{
    /// <summary>
    /// Rows moved by PageUp and PageDown.
    /// </summary>
    private const int PageSize = 10;
    /// <summary>
    /// Twins are stored as a JSON list in this single setting.
    /// </summary>
    private const string TwinsKey = "KnowledgeTwin:Twins";
    private readonly SidebarViewModel _sidebar;
    private readonly IndexingService _indexing;
    private readonly ConfigurationService _config;
    private readonly ProjectsViewModel _projects;

    public KnowledgeTwinPageViewModel(SidebarViewModel sidebar, IndexingService indexing, ConfigurationService config, ProjectsViewModel projects)
    {
        _sidebar = sidebar;
        _indexing = indexing;
        _config = config;
        _projects = projects;
        // Twins load before the folder is set. Setting KnowledgeFolderPath runs
        // OnKnowledgeFolderPathChanged, which imports the saved folder if it is missing and lists
        // its entries.
        LoadTwins();
        KnowledgeFolderPath = config.GetSetting("KnowledgeTwin:Folder");
    }

    public ObservableCollection<KnowledgeCorrection> Corrections { get; } = new();

    public ObservableCollection<KnowledgeTwinCard> Twins { get; } = new();
    public ObservableCollection<KnowledgeEntry> Entries { get; } = new();
    public ObservableCollection<KnowledgeTwinRowViewModel> Rows { get; } = new();
    public ObservableCollection<KnowledgeTwinQuadRowViewModel> SelectedTriples { get; } = new();

    [ObservableProperty] private string? _knowledgeFolderPath;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private KnowledgeTwinDetailViewModel? _selectedDetail;
    [ObservableProperty] private string _statusMessage = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasExpandedBodyRegion), nameof(HasCollapsedBodyRegion))]
    [NotifyCanExecuteChangedFor(nameof(MoveSelectionCommand))]
    private KnowledgeTwinRowViewModel? _selectedRow;

    public bool HasSelection => SelectedRow is not null;
    public bool HasExpandedBodyRegion => SelectedRow?.IsBodyExpanded == true;
    public bool HasCollapsedBodyRegion => SelectedRow is { IsBodyExpanded: false };

    // ── Twins ───────────────────────────────────────────────────────────────

    private List<KnowledgeTwin> StoredTwins() =>
        JsonSerializer.Deserialize<List<KnowledgeTwin>>(_config.GetSetting(TwinsKey) ?? "[]") ?? new();

    private void SaveTwins(IEnumerable<KnowledgeTwin> twins)
    {
        // Every save reloads the cards, so Twins always mirrors the stored list.
        _config.UpdateSetting(TwinsKey, JsonSerializer.Serialize(twins.ToList()));
        LoadTwins();
    }

    private void LoadTwins()
    {
        Twins.Clear();
        foreach (var twin in StoredTwins())
        {
            // A missing folder counts as zero docs, and its freshness falls back to the creation
            // date.
            var docs = Directory.Exists(twin.Folder) ? Directory.GetFiles(twin.Folder, "*.md", SearchOption.AllDirectories) : Array.Empty<string>();
            var newest = docs.Length > 0 ? docs.Max(File.GetLastWriteTime) : twin.CreatedAt.ToLocalTime();
            Twins.Add(new KnowledgeTwinCard(twin)
            {
                StatusDisplay = twin.Archived ? "Archived" : "Active",
                IsImported = true,
                MaturityDisplay = docs.Length.ToString(),
                FreshnessLabel = newest.ToString("d"),
                CreatedDisplay = twin.CreatedAt.ToLocalTime().ToString("d"),
                ExpertiseSample = docs.SelectMany(d => Path.GetFileNameWithoutExtension(d).Split(' ', '-', '_'))
                    .Where(w => w.Length > 3).GroupBy(w => w, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Take(3).Select(g => g.Key).ToList(),
                IsActive = !twin.Archived
            });
        }
    }

    [RelayCommand]
    private void OpenDetail(KnowledgeTwinCard card) => KnowledgeFolderPath = card.Twin.Folder;

    [RelayCommand]
    private void Archive(KnowledgeTwinCard card) =>
        SaveTwins(StoredTwins().Select(t => t.Folder == card.Twin.Folder ? t with { Archived = true } : t));

    [RelayCommand]
    private void Delete(KnowledgeTwinCard card) => SaveTwins(StoredTwins().Where(t => t.Folder != card.Twin.Folder));

    // ── Knowledge docs folder ───────────────────────────────────────────────

    /// <summary>Picking a folder imports it as a twin (once) and lists its documents as entries.</summary>
    partial void OnKnowledgeFolderPathChanged(string? value)
    {
        // Entries and corrections are cleared even when the new path is empty or does not exist.
        Entries.Clear();
        Corrections.Clear();
        if (string.IsNullOrEmpty(value) || !Directory.Exists(value)) return;
        // A folder picked as "docs/" is the same twin as "docs", and its name is the entries' category.
        value = Path.TrimEndingDirectorySeparator(value);
        _config.UpdateSetting("KnowledgeTwin:Folder", value);
        var twins = StoredTwins();
        // A folder is imported only once. Paths are compared by exact string, so a different
        // casing adds another twin.
        if (!twins.Any(t => t.Folder == value))
            SaveTwins(twins.Append(new KnowledgeTwin(Path.GetFileName(value.TrimEnd(Path.DirectorySeparatorChar)), value, value, DateTime.UtcNow)));
        var feedback = LoadFeedback(value);
        // Files from all subfolders are listed in path order.
        foreach (var file in Directory.GetFiles(value, "*.md", SearchOption.AllDirectories).Order())
            Entries.Add(ReadEntry(value, file, feedback));
        var corrections = Path.Combine(value, ".corrections.json");
        if (File.Exists(corrections))
            foreach (var c in JsonSerializer.Deserialize<List<KnowledgeCorrection>>(File.ReadAllText(corrections)) ?? new())
                Corrections.Add(c);
    }

    private static KnowledgeEntry ReadEntry(string folder, string file, Dictionary<string, int[]> feedback)
    {
        // Lines are trimmed and blank lines dropped before the title, rationale and next step are
        // picked.
        var lines = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Only a "# " heading gives the title; "## x" does not match. Without one, the file name
        // is used.
        var title = lines.FirstOrDefault(l => l.StartsWith("# "))?[2..] ?? Path.GetFileNameWithoutExtension(file);
        // The rationale is the first line that is neither a heading nor starts with "Next" in any
        // case.
        var rationale = lines.FirstOrDefault(l => !l.StartsWith('#') && !l.StartsWith("Next", StringComparison.OrdinalIgnoreCase)) ?? "";
        var next = lines.FirstOrDefault(l => l.StartsWith("Next", StringComparison.OrdinalIgnoreCase)) ?? "";
        // The category is the subfolder relative to the docs folder. For folder "docs",
        // "docs/api/x.md" gives "api", "docs/a/b/x.md" gives "a/b", and "docs/x.md" gives "docs".
        var category = Path.GetDirectoryName(Path.GetRelativePath(folder, file)) is { Length: > 0 } dir ? dir : Path.GetFileName(folder);
        // Votes are keyed by relative path, with [0] for up and [1] for down. Unknown files show
        // "+0 / -0".
        var votes = feedback.GetValueOrDefault(Path.GetRelativePath(folder, file), new int[2]);
        return new KnowledgeEntry(title, category, $"+{votes[0]} / -{votes[1]}", rationale, next, file);
    }

    private static string FeedbackFile(string folder) => Path.Combine(folder, ".feedback.json");

    private static Dictionary<string, int[]> LoadFeedback(string folder) =>
        File.Exists(FeedbackFile(folder))
            ? JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(FeedbackFile(folder))) ?? new()
            : new();

    /// <summary>Counts a thumbs up or down for an entry in the folder's .feedback.json.</summary>
    public void RecordFeedback(string path, string vote)
    {
        if (KnowledgeFolderPath is not { } folder) return;
        var feedback = LoadFeedback(folder);
        var key = Path.GetRelativePath(folder, path);
        var votes = feedback.GetValueOrDefault(key, new int[2]);
        // Any vote other than "up" counts as a down vote.
        votes[vote == "up" ? 0 : 1]++;
        feedback[key] = votes;
        // The file is reloaded before counting, so the new vote adds to what is on disk.
        File.WriteAllText(FeedbackFile(folder), JsonSerializer.Serialize(feedback));
        var i = Entries.ToList().FindIndex(e => e.Path == path);
        // The entry is replaced, not mutated, so the list shows the new counts.
        if (i >= 0) Entries[i] = ReadEntry(folder, path, feedback);
    }

    /// <summary>Packs the docs folder (with its feedback and corrections) into a zip under the app's exports folder.</summary>
    public Task<string?> ExportBundleAsync() => Task.Run<string?>(() =>
    {
        if (KnowledgeFolderPath is not { } folder || !Directory.Exists(folder)) return null;
        var dir = Directory.CreateDirectory(Path.Combine(_config.StoragePath, "exports")).FullName;
        // The bundle is named after the folder plus a timestamp to the second, e.g.
        // "docs-<yyyyMMdd-HHmmss>.zip".
        var bundle = Path.Combine(dir, $"{Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar))}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        ZipFile.CreateFromDirectory(folder, bundle);
        return bundle;
    });

    [RelayCommand]
    private void DeleteCorrection(KnowledgeCorrection correction)
    {
        // When the correction is not listed, or there is no folder, the file is left untouched.
        if (!Corrections.Remove(correction) || KnowledgeFolderPath is not { } folder) return;
        // The file is rewritten from the remaining list.
        File.WriteAllText(Path.Combine(folder, ".corrections.json"), JsonSerializer.Serialize(Corrections.ToList()));
    }

    // ── Record browser ──────────────────────────────────────────────────────

    /// <summary>Opens a record's note in the editor, as a pick in the sidebar does.</summary>
    private void OpenNote(string path)
    {
        _projects.OpenFileByPathCommand.Execute(path);
        WeakReferenceMessenger.Default.Send(new SidebarFileSelectedMessage(path));
    }

    /// <summary>Lists the records (note sections) of the open project's index that contain the search text.</summary>
    /// <summary>The index the records were listed from; selecting a record reads its triples from it.</summary>
    private ProjectIndex? _index;

    [RelayCommand]
    private void Search()
    {
        Rows.Clear();
        if (_sidebar.CurrentProjectPath is not { Length: > 0 } project) return;
        var q = SearchText.Trim();
        // The index is loaded fresh on each search and kept for the triples of the selected row.
        _index = _indexing.Load(project);
        foreach (var file in _index.Files)
            for (var i = 0; i < file.Chunks.Count; i++)
            {
                var c = file.Chunks[i];
                // An empty query lists every chunk. Otherwise a chunk matches on text, heading or
                // file id, ignoring case.
                if (q.Length > 0 && !c.Text.Contains(q, StringComparison.OrdinalIgnoreCase) && !c.Heading.Contains(q, StringComparison.OrdinalIgnoreCase)
                    && !file.Id.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
                Rows.Add(new KnowledgeTwinRowViewModel
                {
                    PageKey = $"{file.Id}#{i}",
                    Title = c.Heading.Length > 0 ? $"{file.Id} › {c.Heading}" : file.Id,
                    Body = c.Text,
                    FilePath = Path.Combine(project, file.Path),
                    Open = OpenNote
                });
            }
        // Selecting the first row also loads its detail and triples.
        SelectedRow = Rows.FirstOrDefault();
        StatusMessage = $"{Rows.Count}";
    }

    partial void OnSelectedRowChanged(KnowledgeTwinRowViewModel? value)
    {
        SelectedTriples.Clear();
        // The detail is set before the index checks, so it appears even when no triples can be
        // read.
        SelectedDetail = value is null ? null : new KnowledgeTwinDetailViewModel
        {
            Key = value.PageKey, Title = value.Title, Body = value.Body, FilePath = value.FilePath, Open = OpenNote
        };
        if (value is null || _index is null || string.IsNullOrEmpty(_sidebar.CurrentProjectPath)) return;
        // Matching on the id plus "#" keeps id "a" from claiming a row keyed "ab#0".
        var file = _index.Files.FirstOrDefault(f => value.PageKey.StartsWith(f.Id + "#", StringComparison.Ordinal));
        if (file is null) return;
        var subject = Path.GetFileName(file.Id);
        // Triples come from the whole file, not from the chosen chunk. Entities map to links_to,
        // tagged or mentions, and Distinct drops repeated pairs.
        foreach (var (p, o) in file.Relations.Select(r => (r.Predicate, r.Object))
                     .Concat(file.Entities.Select(e => (e.Label switch { "Note" => "links_to", "Tag" => "tagged", _ => "mentions" }, e.Name))).Distinct())
            SelectedTriples.Add(new KnowledgeTwinQuadRowViewModel
            {
                ResultType = SelectSparqlRowType.Record, Subject = subject, Predicate = p, Object = o, Record = SelectedDetail
            });
    }

    [RelayCommand]
    private void OpenKnowledgeTwinTab() => SelectedRow?.OpenInKnowledgeTwinTabCommand.Execute(null);

    [RelayCommand]
    private void OpenKnowledgeTwinDetailInSelectedTab() => OpenSelectedDetail();

    [RelayCommand]
    private void OpenKnowledgeTwinDetailInNewTab() => OpenSelectedDetail();

    public void OpenSelectedDetail() => SelectedDetail?.OpenInKnowledgeTwinDetailTabCommand.Execute(null);

    public void CopyPageKey()
    {
        if (SelectedRow is null) return;
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // The copy is not awaited. Without a main window or clipboard, nothing is copied.
        _ = window?.Clipboard?.SetTextAsync(SelectedRow.PageKey);
    }

    /// <summary>Copies a dropped file into the open project, indexes it and shows it in the records.</summary>
    public async Task IngestFileAsync(string path)
    {
        if (_sidebar.CurrentProjectPath is not { Length: > 0 } project) return;
        var target = Path.Combine(project, Path.GetFileName(path));
        // A different file with the same name is copied under a timestamped name, e.g. "report
        // (<yyyyMMdd-HHmmss>).pdf". Dropping the project's own file keeps its path.
        if (File.Exists(target) && !string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.Ordinal))
            target = Path.Combine(project, $"{Path.GetFileNameWithoutExtension(path)} ({DateTime.Now:yyyyMMdd-HHmmss}){Path.GetExtension(path)}");
        // The copy is skipped when the target already exists, which is only the case for the
        // dropped file itself.
        if (!File.Exists(target)) File.Copy(path, target);
        await _indexing.IndexProjectAsync(project, false, CancellationToken.None);
        SearchText = Path.GetFileNameWithoutExtension(path);
        Search();
    }

    private bool CanMoveSelection(int delta)
    {
        // No selection counts as index -1, so a delta of 1 selects the first row.
        var target = (SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow)) + delta;
        return target >= 0 && target < Rows.Count;
    }

    /// <summary>
    /// CanExecute is re-evaluated whenever SelectedRow changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveSelection))]
    private void MoveSelection(int delta) => SelectAt((SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow)) + delta);

    private void SelectAt(int index)
    {
        // Indexes are clamped, so moves past either end stop at the first or last row.
        if (Rows.Count == 0) return;
        SelectedRow = Rows[Math.Clamp(index, 0, Rows.Count - 1)];
    }

    /// <summary>
    /// With no selection, IndexOf returns -1, so PageUp lands on row 0 and PageDown on row 9.
    /// </summary>
    public void PageUp() => SelectAt(Rows.IndexOf(SelectedRow!) - PageSize);
    public void PageDown() => SelectAt(Rows.IndexOf(SelectedRow!) + PageSize);
    public void SelectFirstRow() => SelectAt(0);
    public void SelectLastRow() => SelectAt(Rows.Count - 1);

    public void ExpandSelectedBody() => SetBodyExpanded(true);
    public void CollapseSelectedBody() => SetBodyExpanded(false);

    private void SetBodyExpanded(bool expanded)
    {
        if (SelectedRow is null) return;
        SelectedRow.IsBodyExpanded = expanded;
        // IsBodyExpanded lives on the row, so the generated notifications fire only when
        // SelectedRow changes. Both are raised here by hand.
        OnPropertyChanged(nameof(HasExpandedBodyRegion));
        OnPropertyChanged(nameof(HasCollapsedBodyRegion));
    }
}
