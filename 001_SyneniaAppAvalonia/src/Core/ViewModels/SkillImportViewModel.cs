using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Core.ViewModels;

/// <summary>Skill import dialog: paste, GitHub, catalogs, MCP registry and Claude Code subagents.</summary>
public partial class SkillImportViewModel(ConfigurationService config) : ObservableObject
{
    private const string CatalogSourcesKey = "Skills:CatalogSources";
    private const string DefaultCatalogSource = "anthropics/skills";

    public event Action? CloseRequested;
    public event Action<string>? ToastRequested;
    public event Func<SkillPreview, Task<bool>>? SkillAuditRequested;

    [ObservableProperty] private SkillPreview? _preview;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private int _targetScopeIndex = 1;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasWorkspace))] private string? _workspacePath;
    [ObservableProperty] private string _pasteContent = "";
    [ObservableProperty] private string? _pasteError;
    [ObservableProperty] private string _gitHubInput = "";
    [ObservableProperty] private bool _isFetchingGitHub;
    [ObservableProperty] private string _gitHubStatus = "";
    [ObservableProperty] private ObservableCollection<GitHubCandidateRow> _gitHubCandidates = new();
    [ObservableProperty] private object? _selectedCatalogSource;
    [ObservableProperty] private string _newCatalogSourceInput = "";
    [ObservableProperty] private bool _isAddSourceVisible;
    [ObservableProperty] private string _catalogQuery = "";
    [ObservableProperty] private bool _isBrowsingCatalog;
    [ObservableProperty] private string _catalogStatus = "";
    [ObservableProperty] private ObservableCollection<CatalogSkillRow> _catalogResults = new();
    [ObservableProperty] private string _mcpQuery = "";
    [ObservableProperty] private bool _isSearchingMcp;
    [ObservableProperty] private string _mcpStatus = "";
    [ObservableProperty] private int _mcpPage = 1;
    [ObservableProperty] private ObservableCollection<SmitheryServerRow> _mcpResults = new();
    [ObservableProperty] private string _subagentGitHubInput = "";
    [ObservableProperty] private string _subagentName = "";
    [ObservableProperty] private string _subagentPaste = "";
    [ObservableProperty] private string? _subagentStatus;

    public bool HasWorkspace => !string.IsNullOrEmpty(WorkspacePath);
    public ObservableCollection<string> CatalogSources { get; } = new();

    public void EnsureCatalogSourcesPopulated()
    {
        if (CatalogSources.Count > 0) return;
        CatalogSources.Add(DefaultCatalogSource);
        foreach (var source in ConfiguredSources())
            if (!CatalogSources.Contains(source)) CatalogSources.Add(source);
        SelectedCatalogSource ??= CatalogSources[0];
    }

    private IEnumerable<string> ConfiguredSources() =>
        (config.GetSetting(CatalogSourcesKey) ?? "").Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    [RelayCommand]
    private void ToggleAddSource() => IsAddSourceVisible = !IsAddSourceVisible;

    [RelayCommand]
    private void AddCatalogSource()
    {
        var source = NewCatalogSourceInput.Trim();
        if (!Regex.IsMatch(source, @"^[\w.-]+/[\w.-]+$"))
        {
            CatalogStatus = "Enter a catalog repository as owner/repo.";
            return;
        }
        if (!CatalogSources.Contains(source))
        {
            CatalogSources.Add(source);
            config.UpdateSetting(CatalogSourcesKey, string.Join(",", ConfiguredSources().Append(source).Distinct()));
        }
        SelectedCatalogSource = source;
        NewCatalogSourceInput = "";
        IsAddSourceVisible = false;
    }

    [RelayCommand]
    private Task SavePastedAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task FetchGitHubAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task ImportSelectedGitHubAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task BrowseCatalogAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task InstallCatalogSkillAsync(CatalogSkillRow? row) => throw new NotImplementedException();

    [RelayCommand]
    private Task SearchMcpAsync() => throw new NotImplementedException();

    [RelayCommand]
    private Task PrevMcpPageAsync()
    {
        if (McpPage <= 1) return Task.CompletedTask;
        McpPage--;
        return SearchMcpAsync();
    }

    [RelayCommand]
    private Task NextMcpPageAsync()
    {
        McpPage++;
        return SearchMcpAsync();
    }

    [RelayCommand]
    private Task InstallMcpAsync(SmitheryServerRow? row) => throw new NotImplementedException();

    [RelayCommand]
    private Task FetchSubagentFromGitHubAsync() => throw new NotImplementedException();

    [RelayCommand]
    private async Task SaveSubagentPasteAsync()
    {
        var name = SubagentName.Trim();
        if (!HasWorkspace) { SubagentStatus = "Open a project first: subagents are saved to <workspace>/.claude/agents/."; return; }
        if (!Regex.IsMatch(name, @"^[\w.-]+$")) { SubagentStatus = "Enter a name (letters, digits, '-', '_', '.')."; return; }
        if (string.IsNullOrWhiteSpace(SubagentPaste)) { SubagentStatus = "Paste the subagent's .md content."; return; }
        var dir = Path.Combine(WorkspacePath!, ".claude", "agents");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? name : name + ".md");
        await File.WriteAllTextAsync(file, SubagentPaste);
        SubagentStatus = null;
        ToastRequested?.Invoke($"Saved subagent {Path.GetFileName(file)}");
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();
}
