/*
 * Imports skills and related items from five sources: pasted SKILL.md text, GitHub repositories,
 * catalog sources (a GitHub repository or a skillsmp.com search), the smithery MCP registry, and
 * Claude Code subagent Markdown. Every skill path ends in InstallAsync, which picks the target
 * folder from TargetScopeIndex, asks any SkillAuditRequested handler for approval and then writes
 * the files through SkillLibrary.Install. Browse and search results are kept in dictionaries keyed
 * by the displayed row records, so an install command can map a clicked row back to its source or
 * qualified name; each new browse or search clears its dictionary. MCP servers go into the
 * workspace's mcp_servers.json and subagents into its .claude/agents folder, with outcomes
 * reported through status strings and ToastRequested.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Core.ViewModels;

/// <summary>Skill import dialog: paste, GitHub, catalogs, MCP registry and Claude Code subagents.</summary>
public partial class SkillImportViewModel(ConfigurationService config, SkillLibrary library, SkillSourceClient sources, SidebarViewModel sidebar) : ObservableObject
{
    private const string CatalogSourcesKey = "Skills:CatalogSources";
    private const string DefaultCatalogSource = "anthropics/skills";
    private const string MarketplaceSource = "skillsmp.com";
    /// <summary>
    /// Rows are records with value equality, so two identical rows share one key; since the stored
    /// value is the row's own SourceLabel, the mapping stays consistent.
    /// </summary>
    private readonly Dictionary<CatalogSkillRow, string> _catalogSkillSources = new();
    /// <summary>
    /// Maps a displayed MCP row to the qualified name later passed to GetMcpServerAsync.
    /// </summary>
    private readonly Dictionary<SmitheryServerRow, string> _mcpServerNames = new();
    /// <summary>
    /// Page count from the last successful MCP search; it starts at 1, so Next does nothing before
    /// any search.
    /// </summary>
    private int _mcpPages = 1;

    public event Action? CloseRequested;
    public event Action<string>? ToastRequested;
    /// <summary>
    /// The handler gets the preview and returns whether to go on; with no handler attached,
    /// InstallAsync installs without asking.
    /// </summary>
    public event Func<SkillPreview, Task<bool>>? SkillAuditRequested;

    [ObservableProperty] private SkillPreview? _preview;
    [ObservableProperty] private int _selectedTabIndex;
    /// <summary>
    /// 0 selects the workspace folder and any other value the personal agent folder; the default of
    /// 1 lets imports work with no project open.
    /// </summary>
    [ObservableProperty] private int _targetScopeIndex = 1;
    /// <summary>
    /// Taken once from the sidebar at construction, so a project opened later is not seen by this
    /// instance.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasWorkspace))] private string? _workspacePath = sidebar.CurrentProjectPath;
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
        // Fills the list only once per instance: the two fixed entries first, then configured
        // sources not already present, so sources configured later appear only in a new instance.
        if (CatalogSources.Count > 0) return;
        CatalogSources.Add(DefaultCatalogSource);
        CatalogSources.Add(MarketplaceSource);
        foreach (var source in ConfiguredSources())
            if (!CatalogSources.Contains(source)) CatalogSources.Add(source);
        // Selects the default repository only when nothing is selected yet.
        SelectedCatalogSource ??= CatalogSources[0];
    }

    // The list SkillsSettingsViewModel edits under the same key.
    private List<string> ConfiguredSources() => config.GetList(CatalogSourcesKey);

    [RelayCommand]
    private void ToggleAddSource() => IsAddSourceVisible = !IsAddSourceVisible;

    [RelayCommand]
    private void AddCatalogSource()
    {
        var source = NewCatalogSourceInput.Trim();
        // Requires exactly one slash with letters, digits, underscores, dots or hyphens on both
        // sides; "a/b/c" or a full URL is rejected.
        if (!Regex.IsMatch(source, @"^[\w.-]+/[\w.-]+$"))
        {
            CatalogStatus = "Enter a catalog repository as owner/repo.";
            return;
        }
        if (!CatalogSources.Contains(source))
        {
            CatalogSources.Add(source);
            // Persists the stored list plus the new source, deduplicated; the two fixed entries
            // never reach the configuration because Contains already finds them.
            config.SetList(CatalogSourcesKey, ConfiguredSources().Append(source).Distinct());
        }
        SelectedCatalogSource = source;
        NewCatalogSourceInput = "";
        IsAddSourceVisible = false;
    }

    /// <summary>The folder skills are imported into: the workspace's .agents/skills/ (Project) or the personal skills folder (Global).</summary>
    private string? TargetRoot() => TargetScopeIndex == 0
        ? library.RootOf(SkillScope.Workspace, WorkspacePath)
        : library.RootOf(SkillScope.Agent, null);

    /// <summary>Runs the security audit (the caller's review dialog and trust database), then writes the skill's files.</summary>
    private async Task<string?> InstallAsync(FetchedSkill fetched)
    {
        // A null root throws; every caller catches InvalidOperationException and shows its message
        // as status.
        if (TargetRoot() is not { } root) throw new InvalidOperationException("Open a project first, or save under Global.");
        // Set before the audit so the review dialog's binding has the preview even if the install
        // is then declined.
        Preview = fetched.Preview;
        // A declined audit returns null, which callers treat as "not installed" rather than as an
        // error.
        if (SkillAuditRequested is { } audit && !await audit(fetched.Preview)) return null;
        // The skill's identifier becomes its folder name under the root.
        return SkillLibrary.Install(root, fetched.Preview.Skill.Identifier, fetched.Files);
    }

    [RelayCommand]
    private async Task SavePastedAsync()
    {
        PasteError = null;
        // Parsed with the source label "pasted"; on failure the parser's message is shown and
        // nothing is written.
        var (skill, error) = library.Parse(PasteContent, "pasted", SkillScope.Agent);
        if (skill is null) { PasteError = error; return; }
        var id = SkillLibrary.ToIdentifier(skill.Name);
        // Checked before any disk access so a name that maps to an unusable folder name stops the
        // save early.
        if (!SkillLibrary.IsValidIdentifier(id)) { PasteError = $"'{skill.Name}' cannot be used as a folder name."; return; }
        // The pasted text becomes the only file, SKILL.md, encoded as UTF-8.
        var files = new Dictionary<string, byte[]> { ["SKILL.md"] = Encoding.UTF8.GetBytes(PasteContent) };
        // The preview carries the identifier-bearing copy of the skill and the audit findings for
        // exactly the bytes that will be written.
        var preview = new SkillPreview(skill with { Identifier = id }, "paste", null, SkillSecurityAuditor.Inspect(files));
        try
        {
            // On a declined audit the pasted text is kept so the user can edit and retry.
            if (await InstallAsync(new FetchedSkill(preview, files)) is not { } dir) return;
            PasteContent = "";
            ToastRequested?.Invoke($"Saved {Path.Combine(dir, "SKILL.md")}");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or ArgumentException) { PasteError = e.Message; }
    }

    [RelayCommand]
    private async Task FetchGitHubAsync()
    {
        // A null spec means the input is neither owner/repo nor a recognised github.com URL.
        if (GitHubSpec.Parse(GitHubInput) is not { } spec) { GitHubStatus = "Enter owner/repo or a github.com URL."; return; }
        IsFetchingGitHub = true;
        GitHubStatus = $"Fetching {spec.Owner}/{spec.Repo}…";
        try
        {
            var found = await sources.FindSkillsAsync(spec);
            // Path stores the candidate's Source so the import step can parse it back into a
            // GitHubSpec.
            GitHubCandidates = new(found.Select(f => new GitHubCandidateRow { Name = f.Name, Path = f.Source, Description = f.Description }));
            GitHubStatus = found.Count == 0 ? "No SKILL.md found in this repository." : $"{found.Count} skill(s) found. Tick the ones to import.";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or FormatException) { GitHubStatus = $"Fetch failed: {e.Message}"; }
        finally { IsFetchingGitHub = false; }
    }

    [RelayCommand]
    private async Task ImportSelectedGitHubAsync()
    {
        // Only ticked rows are imported; they are fetched and installed one at a time.
        var selected = GitHubCandidates.Where(c => c.IsSelected).ToList();
        if (selected.Count == 0) { GitHubStatus = "Tick at least one skill."; return; }
        var imported = 0;
        var errors = new List<string>();
        foreach (var row in selected)
        {
            try
            {
                // A declined audit counts neither as imported nor as an error.
                if (await InstallAsync(await sources.FetchSkillAsync(GitHubSpec.Parse(row.Path)!)) is not null) imported++;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException or ArgumentException or JsonException)
            {
                // One failing skill is recorded and the loop goes on with the rest.
                errors.Add($"{row.Name}: {e.Message}");
            }
        }
        // Example: three ticked, one declined, one failing gives "Imported 1 of 3 skill(s). name:
        // message".
        GitHubStatus = string.Join(" ", errors.Prepend($"Imported {imported} of {selected.Count} skill(s)."));
        if (imported > 0) ToastRequested?.Invoke($"Imported {imported} skill(s)");
    }

    [RelayCommand]
    private async Task BrowseCatalogAsync()
    {
        // Any selection that is not a string falls back to the default repository.
        var source = SelectedCatalogSource as string ?? DefaultCatalogSource;
        // The marketplace needs a query; a GitHub catalog lists everything when the query is
        // blank.
        if (source == MarketplaceSource && string.IsNullOrWhiteSpace(CatalogQuery)) { CatalogStatus = "Enter a search term for skillsmp.com."; return; }
        IsBrowsingCatalog = true;
        CatalogStatus = $"Loading {source}…";
        // Cleared first so the map only holds rows from this load.
        _catalogSkillSources.Clear();
        try
        {
            var rows = new List<CatalogSkillRow>();
            // Marketplace rows are marked remote-only; GitHub rows are filtered here by a
            // case-insensitive match on name or description. A source that is neither yields zero
            // rows.
            if (source == MarketplaceSource)
                foreach (var s in await sources.SearchMarketplaceAsync(CatalogQuery.Trim()))
                    _catalogSkillSources[Add(rows, new CatalogSkillRow(s.Name, s.Description, s.Source, true))] = s.Source;
            else if (GitHubSpec.Parse(source) is { } spec)
                foreach (var s in await sources.FindSkillsAsync(spec))
                    if (string.IsNullOrWhiteSpace(CatalogQuery) || s.Name.Contains(CatalogQuery.Trim(), StringComparison.OrdinalIgnoreCase) || s.Description.Contains(CatalogQuery.Trim(), StringComparison.OrdinalIgnoreCase))
                        _catalogSkillSources[Add(rows, new CatalogSkillRow(s.Name, s.Description, s.Source, false))] = s.Source;
            CatalogResults = new(rows);
            CatalogStatus = $"{rows.Count} skill(s) in {source}.";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or FormatException or KeyNotFoundException) { CatalogStatus = $"Browse failed: {e.Message}"; }
        finally { IsBrowsingCatalog = false; }

        // Returns the row it adds so one expression can both list it and use it as the dictionary
        // key.
        static CatalogSkillRow Add(List<CatalogSkillRow> rows, CatalogSkillRow row) { rows.Add(row); return row; }
    }

    [RelayCommand]
    private async Task InstallCatalogSkillAsync(CatalogSkillRow? row)
    {
        // Rows not from the current browse, or whose source does not parse, are ignored without a
        // message.
        if (row is null || !_catalogSkillSources.TryGetValue(row, out var source) || GitHubSpec.Parse(source) is not { } spec) return;
        try
        {
            CatalogStatus = $"Installing {row.Name}…";
            var dir = await InstallAsync(await sources.FetchSkillAsync(spec));
            CatalogStatus = dir is null ? $"{row.Name} not installed." : $"Installed {row.Name} into {dir}";
            if (dir is not null) ToastRequested?.Invoke($"Installed {row.Name}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException or ArgumentException or JsonException) { CatalogStatus = $"Install failed: {e.Message}"; }
    }

    /// <summary>A new search starts on the first page.</summary>
    [RelayCommand]
    private Task SearchMcpAsync()
    {
        // A new query always restarts at page 1 before loading.
        McpPage = 1;
        return LoadMcpPageAsync();
    }

    private async Task LoadMcpPageAsync()
    {
        IsSearchingMcp = true;
        McpStatus = "Searching…";
        // Cleared on every page load, so only rows of the page shown can be installed.
        _mcpServerNames.Clear();
        try
        {
            var (servers, pages) = await sources.SearchMcpAsync(McpQuery.Trim(), McpPage);
            var rows = new List<SmitheryServerRow>();
            foreach (var s in servers)
            {
                // An empty display name falls back to the qualified name, which is also the shown
                // connection summary.
                var row = new SmitheryServerRow(s.DisplayName.Length > 0 ? s.DisplayName : s.QualifiedName, s.Description, s.QualifiedName);
                rows.Add(row);
                _mcpServerNames[row] = s.QualifiedName;
            }
            McpResults = new(rows);
            _mcpPages = pages;
            // Math.Max keeps the text sensible when the registry reports 0 pages: "page 1 of 1".
            McpStatus = $"{rows.Count} server(s), page {McpPage} of {Math.Max(1, pages)}.";
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException) { McpStatus = $"Search failed: {e.Message}"; }
        finally { IsSearchingMcp = false; }
    }

    [RelayCommand]
    private Task PrevMcpPageAsync()
    {
        // Already on the first page: no request is made.
        if (McpPage <= 1) return Task.CompletedTask;
        McpPage--;
        return LoadMcpPageAsync();
    }

    [RelayCommand]
    private Task NextMcpPageAsync()
    {
        // Example: with 3 pages known and page 3 shown, Next does nothing.
        if (McpPage >= _mcpPages) return Task.CompletedTask;
        McpPage++;
        return LoadMcpPageAsync();
    }

    /// <summary>Adds the server to &lt;workspace&gt;/.synenia/mcp_servers.json under "mcpServers" (url, or command and args).</summary>
    [RelayCommand]
    private async Task InstallMcpAsync(SmitheryServerRow? row)
    {
        if (row is null || !_mcpServerNames.TryGetValue(row, out var name)) return;
        // Servers are stored per workspace, so nothing is fetched without one.
        if (!HasWorkspace) { McpStatus = "Open a project first: servers are written to <workspace>/.synenia/mcp_servers.json."; return; }
        try
        {
            var server = await sources.GetMcpServerAsync(name);
            // A server with neither a URL nor a command cannot be written as an entry.
            if (server.Url is null && server.Command is null) { McpStatus = $"{name} offers no connection this app can use."; return; }
            var file = Path.Combine(WorkspacePath!, ".synenia", "mcp_servers.json");
            // A URL wins when both are offered; otherwise the command and its arguments, each
            // turned into a JsonNode, make up the entry.
            AgentBridgeCard.AddServerEntry(file, name, server.Url is { } url
                ? new JsonObject { ["url"] = url }
                : new JsonObject { ["command"] = server.Command, ["args"] = new JsonArray(server.Args.Select(a => (JsonNode?)a).ToArray()) });
            // The entry is only written to disk; it takes effect after a restart.
            McpStatus = $"Installed {name} into {file}. Restart to connect.";
            ToastRequested?.Invoke($"Installed MCP server {name}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or IOException) { McpStatus = $"Install failed: {e.Message}"; }
    }

    /// <summary>Fetches every subagent .md of a repository (files under .claude/agents/ or agents/, or the path given) into &lt;workspace&gt;/.claude/agents/.</summary>
    [RelayCommand]
    private async Task FetchSubagentFromGitHubAsync()
    {
        // Workspace and input are checked before any network call.
        if (!HasWorkspace) { SubagentStatus = "Open a project first: subagents are saved to <workspace>/.claude/agents/."; return; }
        if (GitHubSpec.Parse(SubagentGitHubInput) is not { } spec) { SubagentStatus = "Enter owner/repo[#ref]."; return; }
        try
        {
            SubagentStatus = $"Fetching {spec.Owner}/{spec.Repo}…";
            // The tree's commit sha is reused for every file fetch so all files come from the same
            // commit.
            var (sha, files) = await sources.GetTreeAsync(spec);
            // Keeps .md files except README.md and SKILL.md; with a sub-path only files under it,
            // otherwise files under .claude/agents/ or agents/ at the repository root.
            var agents = files.Select(f => f.Path).Where(p => p.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(p) is not ("README.md" or "SKILL.md")
                && (spec.SubPath is { } sub ? p.StartsWith(sub + "/") : p.StartsWith(".claude/agents/") || p.StartsWith("agents/"))).ToList();
            var dir = Path.Combine(WorkspacePath!, ".claude", "agents");
            Directory.CreateDirectory(dir);
            foreach (var path in agents)
                await File.WriteAllBytesAsync(Path.Combine(dir, Path.GetFileName(path)), await sources.GetFileAsync(spec, sha, path));
            // A null status clears the message on success.
            SubagentStatus = agents.Count == 0 ? "No subagent .md files found (looked in .claude/agents/ and agents/)." : null;
            if (agents.Count > 0) ToastRequested?.Invoke($"Saved {agents.Count} subagent(s) to {dir}");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or FormatException or IOException) { SubagentStatus = $"Fetch failed: {e.Message}"; }
    }

    [RelayCommand]
    private async Task SaveSubagentPasteAsync()
    {
        var name = SubagentName.Trim();
        if (!HasWorkspace) { SubagentStatus = "Open a project first: subagents are saved to <workspace>/.claude/agents/."; return; }
        // The name must be non-empty and use only letters, digits, underscores, dots or hyphens,
        // which also keeps path separators out.
        if (!Regex.IsMatch(name, @"^[\w.-]+$")) { SubagentStatus = "Enter a name (letters, digits, '-', '_', '.')."; return; }
        if (string.IsNullOrWhiteSpace(SubagentPaste)) { SubagentStatus = "Paste the subagent's .md content."; return; }
        var dir = Path.Combine(WorkspacePath!, ".claude", "agents");
        Directory.CreateDirectory(dir);
        // ".md" is added unless present in any case: "reviewer" becomes reviewer.md and
        // "Reviewer.MD" stays as it is.
        var file = Path.Combine(dir, name.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? name : name + ".md");
        // An existing file of that name is overwritten.
        await File.WriteAllTextAsync(file, SubagentPaste);
        SubagentStatus = null;
        ToastRequested?.Invoke($"Saved subagent {Path.GetFileName(file)}");
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke();
}
