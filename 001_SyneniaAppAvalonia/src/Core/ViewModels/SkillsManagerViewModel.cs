/*
 * Drives the skills page. SkillLibrary.Scan for the current workspace fills a master row list, and
 * ApplyFilter splits it by scope into three freshly built collections, alongside the rows that
 * failed to load. Selecting a row reads its SKILL.md into the editor, and IsDirty compares the
 * editor against that loaded text. Create, save, update and revert work through SkillLibrary and
 * then reload, keeping the selection by folder path. Delete and the two toggles change rows
 * directly. Dialogs are raised through the Func events the view subscribes to; with no subscriber,
 * the command that needs one does nothing or counts as declined.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services.Llm;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Core.ViewModels;

/// <summary>Skills manager page: skill lists by origin, the SKILL.md editor, skill actions and test runs.</summary>
public partial class SkillsManagerViewModel : ObservableObject
{
    /// <summary>
    /// Every scanned skill, unfiltered; the three scope collections are rebuilt from it on each
    /// filter change.
    /// </summary>
    private readonly List<SkillRow> _allRows = new();
    private readonly SkillLibrary _library;
    private readonly SkillSourceClient _sources;
    private readonly AiEditorActionsService _ai;
    /// <summary>
    /// The SKILL.md text as last read from disk; IsDirty is measured against it.
    /// </summary>
    private string _loadedContent = "";

    public SkillsManagerViewModel(SkillLibrary library, SkillSourceClient sources, AiEditorActionsService ai, SidebarViewModel sidebar)
    {
        _library = library;
        _sources = sources;
        _ai = ai;
        sidebar.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SidebarViewModel.CurrentProjectPath)) WorkspacePath = sidebar.CurrentProjectPath;
        };
        WorkspacePath = sidebar.CurrentProjectPath;
        // Assigning a non-null path above already reloads through OnWorkspacePathChanged. This
        // call covers the case with no project, where the setter sees no change.
        Reload();
    }

    /// <summary>
    /// Dialog hooks for the view: confirm a delete, and ask for the name, description and scope of
    /// a new skill (null when cancelled). The others approve an update, pick a snapshot to revert
    /// to (null when cancelled) and open the import dialog.
    /// </summary>
    public event Func<Skill, Task<bool>>? DeleteConfirmRequested;
    public event Func<Task<(string, string?, SkillScope)?>>? NewSkillRequested;
    public event Func<UpdateInfo, Task<bool>>? UpdateReviewRequested;
    public event Func<Skill, IReadOnlyList<Snapshot>, Task<Snapshot?>>? RevertSnapshotRequested;
    public event Func<Task>? ImportDialogRequested;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanToggleWorkspaceVisibility))] private string? _workspacePath;
    [ObservableProperty] private string _filterText = "";
    /// <summary>
    /// The collections are replaced, never mutated, so the setter's notifications keep the Has and
    /// Count properties in step.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPersonalRows), nameof(PersonalCount))] private ObservableCollection<SkillRow> _personalRows = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasWorkspaceRows), nameof(WorkspaceCount))] private ObservableCollection<SkillRow> _workspaceRows = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasGlobalRows), nameof(GlobalCount))] private ObservableCollection<SkillRow> _globalRows = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasInvalidSkills))] private ObservableCollection<InvalidSkillRow> _invalidRows = new();
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanToggleWorkspaceVisibility))] private SkillRow? _selectedRow;
    [ObservableProperty] private string _editorContent = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasStatus))] private string? _statusMessage;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _selectedHasSnapshots;
    [ObservableProperty] private string _testInput = "";
    [ObservableProperty] private bool _isTesting;
    [ObservableProperty] private bool _canTestInAgent;
    [ObservableProperty] private string? _testOutput;

    public bool HasPersonalRows => PersonalRows.Count > 0;
    public int PersonalCount => PersonalRows.Count;
    public bool HasWorkspaceRows => WorkspaceRows.Count > 0;
    public int WorkspaceCount => WorkspaceRows.Count;
    public bool HasGlobalRows => GlobalRows.Count > 0;
    public int GlobalCount => GlobalRows.Count;
    public bool HasInvalidSkills => InvalidRows.Count > 0;
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);
    /// <summary>
    /// Hiding is recorded per workspace, so it needs both a selection and an open workspace.
    /// </summary>
    public bool CanToggleWorkspaceVisibility => SelectedRow is not null && !string.IsNullOrEmpty(WorkspacePath);

    partial void OnFilterTextChanged(string value) => ApplyFilter();

    partial void OnWorkspacePathChanged(string? value) => Reload();

    partial void OnSelectedRowChanged(SkillRow? value)
    {
        // A missing file gives an empty editor; selecting a row also clears the previous test
        // output.
        _loadedContent = value is not null && File.Exists(value.Skill.FilePath) ? File.ReadAllText(value.Skill.FilePath) : "";
        EditorContent = _loadedContent;
        // Reset explicitly, because assigning text equal to the current editor text raises no
        // change.
        IsDirty = false;
        SelectedHasSnapshots = value is not null && SkillLibrary.GetSnapshots(value.Skill).Count > 0;
        TestOutput = null;
    }

    /// <summary>Rescans every skill folder; the selected skill stays selected when it is still there.</summary>
    private void Reload(string? selectPath = null)
    {
        // Defaults to the current selection's folder, so a plain reload keeps it.
        selectPath ??= SelectedRow?.Skill.Path;
        var (skills, invalid) = _library.Scan(WorkspacePath);
        _allRows.Clear();
        _allRows.AddRange(skills.Select(s => new SkillRow(s)
        {
            IsDisabled = _library.IsDisabled(s),
            IsHiddenInWorkspace = SkillLibrary.IsHidden(WorkspacePath, s),
        }));
        InvalidRows = new(invalid.Select(i => new InvalidSkillRow(i.Source, i.Error)));
        ApplyFilter();
        // Rows are rebuilt, so the selection is looked up again by folder path; a skill that is
        // gone leaves nothing selected.
        SelectedRow = _allRows.FirstOrDefault(r => r.Skill.Path == selectPath);
    }

    /// <summary>
    /// With no selection the editor never counts as dirty.
    /// </summary>
    partial void OnEditorContentChanged(string value) => IsDirty = SelectedRow is not null && value != _loadedContent;

    private void ApplyFilter()
    {
        // A blank filter matches everything; otherwise the name or description must contain it,
        // ignoring case.
        bool Match(SkillRow r) => string.IsNullOrWhiteSpace(FilterText)
            || r.Skill.Name.Contains(FilterText, StringComparison.OrdinalIgnoreCase)
            || r.Skill.Description.Contains(FilterText, StringComparison.OrdinalIgnoreCase);
        // Agent-scope skills are the ones listed as personal.
        PersonalRows = new(_allRows.Where(r => r.Skill.Scope == SkillScope.Agent && Match(r)));
        WorkspaceRows = new(_allRows.Where(r => r.Skill.Scope == SkillScope.Workspace && Match(r)));
        GlobalRows = new(_allRows.Where(r => r.Skill.Scope == SkillScope.Global && Match(r)));
    }

    [RelayCommand]
    private async Task NewSkillAsync()
    {
        // No subscriber or a cancelled dialog ends the command without a message.
        if (NewSkillRequested is not { } prompt || await prompt() is not { } answer) return;
        var (name, description, scope) = answer;
        var id = SkillLibrary.ToIdentifier(name);
        if (_library.RootOf(scope, WorkspacePath) is not { } root || !SkillLibrary.IsValidIdentifier(id))
        {
            StatusMessage = $"Cannot create a {scope} skill named '{name}'.";
            return;
        }
        // An existing folder is never overwritten.
        if (Directory.Exists(Path.Combine(root, id)))
        {
            StatusMessage = $"A skill {id} already exists in {root}.";
            return;
        }
        // The new SKILL.md gets a front-matter header; line breaks in the description become
        // spaces, so it stays on the description line.
        var dir = SkillLibrary.Install(root, id, new Dictionary<string, byte[]>
        {
            ["SKILL.md"] = System.Text.Encoding.UTF8.GetBytes($"---\nname: {name}\ndescription: {description?.ReplaceLineEndings(" ")}\n---\n\n# {name}\n\nDescribe what the agent should do when this skill applies.\n"),
        });
        // Reload selects the new skill by the folder that Install returns.
        Reload(dir);
        StatusMessage = $"Created {Path.Combine(dir, "SKILL.md")}";
    }

    [RelayCommand]
    private async Task OpenImportDialogAsync()
    {
        if (ImportDialogRequested is { } open) await open();
        // Reloads even without a dialog subscriber, picking up whatever the import added.
        Reload();
    }

    [RelayCommand]
    private void Refresh() => Reload();

    [RelayCommand]
    private async Task SaveEditorAsync()
    {
        if (SelectedRow is not { } row) return;
        // The snapshot is taken before overwriting, so Revert can bring back the previous text.
        SkillLibrary.TakeSnapshot(row.Skill);
        await File.WriteAllTextAsync(row.Skill.FilePath, EditorContent);
        // The reload rereads the file, so the saved text becomes the new baseline.
        Reload(row.Skill.Path);
        StatusMessage = $"Saved {row.Skill.FilePath}";
    }

    [RelayCommand]
    private void ToggleEnabled()
    {
        if (SelectedRow is not { } row) return;
        // Updates the row in place without a reload.
        row.IsDisabled = !row.IsDisabled;
        _library.SetDisabled(row.Skill, row.IsDisabled);
        StatusMessage = $"{row.Skill.Identifier} {(row.IsDisabled ? "disabled" : "enabled")}";
    }

    [RelayCommand]
    private void ToggleWorkspaceVisibility()
    {
        if (SelectedRow is not { } row || string.IsNullOrEmpty(WorkspacePath)) return;
        row.IsHiddenInWorkspace = !row.IsHiddenInWorkspace;
        SkillLibrary.SetHidden(WorkspacePath, row.Skill, row.IsHiddenInWorkspace);
        StatusMessage = $"{row.Skill.Identifier} {(row.IsHiddenInWorkspace ? "hidden in" : "shown in")} this workspace";
    }

    /// <summary>Re-fetches the skill's source; a new commit is shown in the audit dialog and applied (after a snapshot) once approved.</summary>
    [RelayCommand]
    private async Task CheckForUpdateAsync()
    {
        // Only rows with a Source that GitHubSpec.Parse accepts can be checked.
        if (SelectedRow is not { Skill: { Source: { } source } skill } || GitHubSpec.Parse(source) is not { } spec) return;
        try
        {
            StatusMessage = $"Checking {source}…";
            var fetched = await _sources.FetchSkillAsync(spec);
            // The installed commit is the Sha of the last record in .trust_db.json under the
            // personal root, and null when there is no record. A fetched commit that differs
            // counts as an update.
            var installedSha = SkillTrustService.GetInstallationRecords(Path.Combine(_library.PersonalRoot, skill.Identifier, ".trust_db.json")).LastOrDefault()?.Sha;
            if (fetched.Preview.CommitSha == installedSha)
            {
                // Shows at most the first seven characters of the commit.
                StatusMessage = $"{skill.Identifier} is up to date ({installedSha?[..Math.Min(7, installedSha.Length)]}).";
                return;
            }
            var info = new UpdateInfo(skill, new UpdatePreview(fetched.Preview.Files, source, fetched.Preview.CommitSha));
            // No review subscriber counts as a refusal.
            if (UpdateReviewRequested is not { } review || !await review(info))
            {
                StatusMessage = $"Update of {skill.Identifier} not applied.";
                return;
            }
            SkillLibrary.TakeSnapshot(skill);
            // Reinstalls under the same parent folder and identifier; the snapshot taken just
            // before allows a revert.
            SkillLibrary.Install(Path.GetDirectoryName(skill.Path)!, skill.Identifier, fetched.Files);
            Reload(skill.Path);
            StatusMessage = $"Updated {skill.Identifier} to {fetched.Preview.CommitSha}";
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException or TaskCanceledException or IOException)
        {
            // Only these failure types become a status message; any other exception propagates.
            StatusMessage = $"Update check failed: {e.Message}";
        }
    }

    [RelayCommand]
    private async Task RevertSnapshotAsync()
    {
        if (SelectedRow is not { } row || RevertSnapshotRequested is not { } pick) return;
        if (await pick(row.Skill, SkillLibrary.GetSnapshots(row.Skill)) is not { } snapshot) return;
        SkillLibrary.Restore(row.Skill, snapshot);
        Reload(row.Skill.Path);
        // Called directly so the editor, the snapshot flag and the test output reflect the
        // restored file, even if the setter in Reload saw no change.
        OnSelectedRowChanged(SelectedRow);
        StatusMessage = $"Reverted {row.Skill.Identifier} to the snapshot of {snapshot.CreatedAt.ToLocalTime():g}";
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedRow is not { } row || DeleteConfirmRequested is not { } confirm) return;
        if (!await confirm(row.Skill)) return;
        // The folder is removed with its contents. No rescan follows; the row just leaves the
        // master list.
        if (Directory.Exists(row.Skill.Path)) Directory.Delete(row.Skill.Path, recursive: true);
        _allRows.Remove(row);
        // Clearing the selection empties the editor.
        SelectedRow = null;
        ApplyFilter();
        StatusMessage = $"Deleted {row.Skill.Identifier}";
    }

    /// <summary>One-shot LLM run of the saved SKILL.md on the test input, streamed into TestOutput.</summary>
    [RelayCommand]
    private async Task RunTestAsync()
    {
        if (SelectedRow is not { } row) return;
        IsTesting = true;
        TestOutput = "";
        try
        {
            // Streams the skill as scanned from disk, not the unsaved editor text; each chunk is
            // appended, so the output grows as it arrives.
            await foreach (var chunk in _ai.StreamSkillAsync(row.Skill, TestInput, _ => { }, CancellationToken.None))
                TestOutput += chunk;
        }
        catch (Exception e)
        {
            // On failure the partial output is replaced by the error.
            TestOutput = $"Test run failed: {e.Message}";
        }
        finally
        {
            IsTesting = false;
        }
    }

    // The agent loop is not part of this app build; the button stays hidden while CanTestInAgent is false.
    [RelayCommand]
    private void RunTestInAgent() => StatusMessage = "Test runs in the agent are not available.";
}
