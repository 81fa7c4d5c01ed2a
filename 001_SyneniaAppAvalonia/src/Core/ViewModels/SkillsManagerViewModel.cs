using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Core.ViewModels;

/// <summary>Skills manager page: skill lists by origin, the SKILL.md editor, skill actions and test runs.</summary>
public partial class SkillsManagerViewModel : ObservableObject
{
    private readonly List<SkillRow> _allRows = new();
    private string _loadedContent = "";

    public event Func<Skill, Task<bool>>? DeleteConfirmRequested;
    public event Func<Task<(string, SkillScope)?>>? NewSkillRequested;
    public event Func<UpdateInfo, Task<bool>>? UpdateReviewRequested;
    public event Func<Skill, IReadOnlyList<Snapshot>, Task<Snapshot?>>? RevertSnapshotRequested;
    public event Func<Task>? ImportDialogRequested;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanToggleWorkspaceVisibility))] private string? _workspacePath;
    [ObservableProperty] private string _filterText = "";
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
    public bool CanToggleWorkspaceVisibility => SelectedRow is not null && !string.IsNullOrEmpty(WorkspacePath);

    partial void OnFilterTextChanged(string value) => ApplyFilter();

    partial void OnSelectedRowChanged(SkillRow? value)
    {
        _loadedContent = value is not null && File.Exists(value.Skill.FilePath) ? File.ReadAllText(value.Skill.FilePath) : "";
        EditorContent = _loadedContent;
        IsDirty = false;
    }

    partial void OnEditorContentChanged(string value) => IsDirty = SelectedRow is not null && value != _loadedContent;

    private void ApplyFilter()
    {
        bool Match(SkillRow r) => string.IsNullOrWhiteSpace(FilterText)
            || r.Skill.Name.Contains(FilterText, StringComparison.OrdinalIgnoreCase)
            || r.Skill.Description.Contains(FilterText, StringComparison.OrdinalIgnoreCase);
        PersonalRows = new(_allRows.Where(r => r.Skill.Scope == SkillScope.Agent && Match(r)));
        WorkspaceRows = new(_allRows.Where(r => r.Skill.Scope == SkillScope.Workspace && Match(r)));
        GlobalRows = new(_allRows.Where(r => r.Skill.Scope == SkillScope.Global && Match(r)));
    }

    [RelayCommand]
    private Task NewSkillAsync() => throw new NotImplementedException();

    [RelayCommand]
    private async Task OpenImportDialogAsync()
    {
        if (ImportDialogRequested is { } open) await open();
    }

    [RelayCommand]
    private Task RefreshAsync() => throw new NotImplementedException();

    [RelayCommand]
    private async Task SaveEditorAsync()
    {
        if (SelectedRow is null) return;
        await File.WriteAllTextAsync(SelectedRow.Skill.FilePath, EditorContent);
        _loadedContent = EditorContent;
        IsDirty = false;
        StatusMessage = $"Saved {SelectedRow.Skill.FilePath}";
    }

    [RelayCommand]
    private Task ToggleEnabledAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task ToggleWorkspaceVisibilityAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task CheckForUpdateAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task RevertSnapshotAsync() => throw new NotImplementedException();

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedRow is not { } row || DeleteConfirmRequested is not { } confirm) return;
        if (!await confirm(row.Skill)) return;
        if (Directory.Exists(row.Skill.Path)) Directory.Delete(row.Skill.Path, recursive: true);
        _allRows.Remove(row);
        SelectedRow = null;
        ApplyFilter();
        StatusMessage = $"Deleted {row.Skill.Identifier}";
    }

    [RelayCommand]
    private Task RunTestAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task RunTestInAgentAsync() => throw new NotImplementedException();
}
