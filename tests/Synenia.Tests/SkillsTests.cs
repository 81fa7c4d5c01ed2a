using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Interactivity;
using Synenia.App.Avalonia.Views.Dialogs;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Llm;
using Synenia.App.Core.Services.Skills;
using Synenia.App.Core.ViewModels;

namespace Synenia.Tests;

/// <summary>Skills manager, import dialog and scheduled skill tasks, on temp skill folders and the stand-ins on 127.0.0.1.</summary>
public class SkillsTests
{
    /// <summary>
    /// Front matter named weekly-report, so a saved paste lands in the folder weekly-report. The
    /// revert test compares both the file and the editor text with this string byte for byte, so
    /// its exact text, newlines included, matters.
    /// </summary>
    private const string Pasted = "---\nname: weekly-report\ndescription: Writes the weekly report.\n---\n\nSummarize the week.\n";

    /// <summary>
    /// Resolved from the shared headless provider on every access, so every Env, every StartSources
    /// call and every test read and write the same settings. A test that changes a setting other
    /// tests could see, such as trusted sources, resets it itself.
    /// </summary>
    private static ConfigurationService Config => HeadlessApp.Services.GetRequiredService<ConfigurationService>();

    /// <summary>Own personal folder and workspace; the app's own classes joined as the composition root joins them.</summary>
    private sealed class Env
    {
        /// <summary>
        /// A fresh temp folder per Env. The tests expect personal skills (pasted, imported, catalog
        /// and new personal ones) under Personal/&lt;identifier&gt;.
        /// </summary>
        public readonly string Personal = Directory.CreateTempSubdirectory("skills-personal-").FullName;
        public readonly string Workspace = Directory.CreateTempSubdirectory("skills-ws-").FullName;
        public readonly SkillLibrary Library;
        /// <summary>
        /// The sidebar supplies the current project path, which the manager and the AI actions use
        /// to find the workspace.
        /// </summary>
        public readonly SidebarViewModel Sidebar = new(HeadlessApp.Services.GetRequiredService<IFileDialogService>());
        public readonly SkillSourceClient Sources = new(Config);

        public Env()
        {
            // AutoTrustDirectory is set to the personal folder, which is where the asserts look
            // for personal installs.
            Library = new SkillLibrary(Config, new SkillsSettings { AutoTrustDirectory = Personal });
            // Workspace skills are then found under SkillLibrary.WorkspaceRoot(Workspace), the
            // same root the tests pass to Install.
            Sidebar.CurrentProjectPath = Workspace;
        }

        /// <summary>
        /// Each call builds a new view model over the same library, so a later Manager() lists what
        /// an earlier import or manager wrote.
        /// </summary>
        public SkillsManagerViewModel Manager() => new(Library, Sources, new AiEditorActionsService(Config, Sidebar), Sidebar);
        public SkillImportViewModel Import() => new(Config, Library, Sources, Sidebar);
    }


    /// <summary>The skill-sources stand-in on a copy of its data folder, with the app's base-address settings pointing at it.</summary>
    private static (SkillSourcesStub.SkillSourcesServer Server, string Data) StartSources()
    {
        // Tests append to repository files and add registry entries, so they work on a copy and
        // the data folder in the build output stays unchanged for later tests.
        var data = Directory.CreateTempSubdirectory("skills-remote-").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "skillsources"), "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(data, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "skillsources"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The port is picked before the settings are written so that the URLs and the listener
        // agree.
        var port = OllamaManagementTests.FreePort();
        foreach (var key in new[] { "Skills:GitHubApiBaseUrl", "Skills:SkillsMpBaseUrl", "Skills:McpRegistryBaseUrl" })
            Config.UpdateSetting(key, $"http://127.0.0.1:{port}");
        // The server starts last; callers dispose it with a using declaration.
        return (SkillSourcesStub.SkillSourcesServer.Start(port, data), data);
    }

    [AvaloniaFact]
    public async Task Pasted_skill_is_saved_and_listed_and_an_edit_can_be_reverted()
    {
        var env = new Env();
        var import = env.Import();
        import.PasteContent = Pasted;
        // No audit handler is attached here, and the file still lands in Personal/weekly-report,
        // the name taken from the front matter.
        await import.SavePastedCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(env.Personal, "weekly-report", "SKILL.md")));

        var manager = env.Manager();
        // Only the pasted skill exists in this Env's personal folder, hence Single.
        manager.SelectedRow = Assert.Single(manager.PersonalRows);
        manager.EditorContent = Pasted.Replace("the week", "the month");
        // Saving keeps the earlier text as a snapshot, which SelectedHasSnapshots then reports.
        await manager.SaveEditorCommand.ExecuteAsync(null);
        Assert.Contains("the month", File.ReadAllText(manager.SelectedRow!.Skill.FilePath));
        Assert.True(manager.SelectedHasSnapshots);

        // The handler gets the snapshot list and returns its first entry. With one save made, the
        // asserts expect that entry to hold the pre-edit text.
        manager.RevertSnapshotRequested += (_, snapshots) => Task.FromResult<Snapshot?>(snapshots[0]);
        await manager.RevertSnapshotCommand.ExecuteAsync(null);
        Assert.Equal(Pasted, File.ReadAllText(manager.SelectedRow!.Skill.FilePath));
        // Reverting rewrites the file and also reloads the editor buffer.
        Assert.Equal(Pasted, manager.EditorContent);
    }

    [AvaloniaFact]
    public void Disabled_and_hidden_skills_keep_their_state_after_a_restart_and_a_skill_without_name_is_invalid()
    {
        var env = new Env();
        // Install writes the given relative-path-to-bytes map into a new folder under the
        // workspace root.
        SkillLibrary.Install(SkillLibrary.WorkspaceRoot(env.Workspace), "notes", new Dictionary<string, byte[]> { ["SKILL.md"] = "---\nname: notes\n---\n"u8.ToArray() });
        // Lacking a name, this skill shows up in InvalidRows rather than WorkspaceRows, which is
        // why Single on WorkspaceRows below finds only notes.
        SkillLibrary.Install(SkillLibrary.WorkspaceRoot(env.Workspace), "broken", new Dictionary<string, byte[]> { ["SKILL.md"] = "---\ndescription: no name\n---\n"u8.ToArray() });
        var manager = env.Manager();
        manager.SelectedRow = Assert.Single(manager.WorkspaceRows);
        // Both toggles act on the selected row.
        manager.ToggleEnabledCommand.Execute(null);
        manager.ToggleWorkspaceVisibilityCommand.Execute(null);
        // An invalid row's Source contains its folder name.
        Assert.Contains("broken", Assert.Single(manager.InvalidRows).Source);

        // A new configuration service reads settings.json again, as the app does when it starts.
        var restarted = new SkillsManagerViewModel(new SkillLibrary(new ConfigurationService(), new SkillsSettings { AutoTrustDirectory = env.Personal }),
            env.Sources, new AiEditorActionsService(Config, env.Sidebar), env.Sidebar);
        // This view model and library read from a freshly built ConfigurationService, so these
        // asserts show that both flags were persisted, not just held by the first view model.
        var row = Assert.Single(restarted.WorkspaceRows);
        Assert.True(row.IsDisabled);
        Assert.True(row.IsHiddenInWorkspace);
    }

    [AvaloniaFact]
    public async Task New_skill_is_created_in_its_scope_and_delete_removes_it_after_confirmation()
    {
        var env = new Env();
        var manager = env.Manager();
        // The handler answers with title, description and scope. The assert below expects the
        // title "Release Notes" to give the folder name release-notes.
        manager.NewSkillRequested += () => Task.FromResult<(string, string?, SkillScope)?>(("Release Notes", null, SkillScope.Workspace));
        await manager.NewSkillCommand.ExecuteAsync(null);
        var dir = Path.Combine(SkillLibrary.WorkspaceRoot(env.Workspace), "release-notes");
        Assert.Equal(dir, manager.SelectedRow?.Skill.Path);

        // The handler reads confirm when it is called, so setting it to true later changes the
        // answer given to the second delete.
        var confirm = false;
        manager.DeleteConfirmRequested += _ => Task.FromResult(confirm);
        await manager.DeleteCommand.ExecuteAsync(null);
        // The refused confirmation left the folder in place.
        Assert.True(Directory.Exists(dir));
        confirm = true;
        await manager.DeleteCommand.ExecuteAsync(null);
        Assert.False(Directory.Exists(dir));
        // The deleted skill also leaves the row list.
        Assert.Empty(manager.WorkspaceRows);
    }

    [AvaloniaFact]
    public void Page_keeps_the_row_picked_in_any_of_its_lists_selected()
    {
        var env = new Env();
        SkillLibrary.Install(env.Personal, "a", new Dictionary<string, byte[]> { ["SKILL.md"] = "---\nname: a\n---\n"u8.ToArray() });
        SkillLibrary.Install(SkillLibrary.WorkspaceRoot(env.Workspace), "b", new Dictionary<string, byte[]> { ["SKILL.md"] = "---\nname: b\n---\n"u8.ToArray() });
        var vm = env.Manager();
        // A window is shown because list selection and row sync happen in the realised page.
        var page = new SkillsManagerPage { DataContext = vm };
        var window = new Window { Content = page };
        window.Show();
        // Runs pending UI jobs so that the page is laid out and its ListBoxes exist as visual
        // descendants.
        Dispatcher.UIThread.RunJobs();
        var lists = page.GetVisualDescendants().OfType<ListBox>().ToList();
        lists[0].SelectedIndex = 0;
        // A pick in the second list comes after the pick in the first; the asserts expect the row
        // picked last, b, to stay selected and to be loaded into the editor.
        lists[1].SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("b", vm.SelectedRow?.Skill.Name);
        Assert.Contains("name: b", vm.EditorContent);
        window.Close();
    }

    [AvaloniaFact]
    public async Task GitHub_import_lists_the_repositorys_skills_and_installs_the_ticked_one_after_the_audit()
    {
        var env = new Env();
        var (server, _) = StartSources();
        using var _ = server;
        var import = env.Import();
        SkillPreview? audited = null;
        import.SkillAuditRequested += preview => { audited = preview; return Task.FromResult(true); };
        import.GitHubInput = "https://github.com/exampleowner/skills";
        await import.FetchGitHubCommand.ExecuteAsync(null);
        // Order() makes the comparison independent of the order the candidates arrive in.
        Assert.Equal(["changelog", "meeting-notes"], import.GitHubCandidates.Select(c => c.Name).Order());

        import.GitHubCandidates.First(c => c.Name == "changelog").IsSelected = true;
        await import.ImportSelectedGitHubCommand.ExecuteAsync(null);
        // The audit preview lists SKILL.md first, followed by the skill's other files, and
        // SKILL.md is gated as instructions.
        Assert.Equal(["SKILL.md", "template.md"], audited!.Files.Select(f => f.RelativePath));
        Assert.Equal("instructions", audited.Files[0].GateKind);
        Assert.True(File.Exists(Path.Combine(env.Personal, "changelog", "template.md")));
        // The unticked candidate is left uninstalled.
        Assert.False(Directory.Exists(Path.Combine(env.Personal, "meeting-notes")));
    }

    /// <summary>
    /// Polls up to 250 times at 20 ms intervals, about five seconds in all. Each round runs UI jobs
    /// so that a dialog opened by a command can appear; on timeout it throws with the type name.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> find) where T : class
    {
        for (var i = 0; i < 250; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (find() is { } found) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException(typeof(T).Name);
    }

    [AvaloniaFact]
    public async Task Import_dialog_opened_from_the_page_installs_after_the_audit_dialog_and_records_the_trust()
    {
        var personal = Directory.CreateTempSubdirectory("skills-app-").FullName;
        // The asserts expect installs under this folder rather than an Env's, so the shared
        // SkillsSettings is pointed at it. The change stays for later tests.
        HeadlessApp.Services.GetRequiredService<SkillsSettings>().AutoTrustDirectory = personal;
        var (server, data) = StartSources();
        using var remote = server;
        var page = new SkillsManagerPage { DataContext = new Env().Manager() };
        var window = new Window { Content = page };
        window.Show();
        // Not awaited: the command's task waits on the import dialog, which stays open until the
        // end of this test.
        _ = ((SkillsManagerViewModel)page.DataContext).OpenImportDialogCommand.ExecuteAsync(null);
        var dialog = await WaitFor(() => window.OwnedWindows.OfType<SkillImportDialog>().FirstOrDefault());
        var import = (SkillImportViewModel)dialog.DataContext!;

        // Two imports of the same skill at the same commit. Only round 0 gets the audit dialog;
        // round 1 expects no dialog at all.
        for (var round = 0; round < 2; round++)
        {
            import.GitHubInput = "exampleowner/skills";
            await import.FetchGitHubCommand.ExecuteAsync(null);
            import.GitHubCandidates.First(c => c.Name == "meeting-notes").IsSelected = true;
            // Started without awaiting, because in round 0 the command waits on the audit dialog
            // that is clicked below.
            var run = import.ImportSelectedGitHubCommand.ExecuteAsync(null);
            if (round == 0)
            {
                var audit = await WaitFor(() => window.OwnedWindows.OfType<SkillAuditDialog>().FirstOrDefault());
                // Clicking the dialog's approve button lets the pending import finish.
                audit.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Approve and install").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            await run;
        }
        // The second import of the same source and commit is recognised in the trust database and not installed again.
        Assert.StartsWith("Imported 0 of 1", import.GitHubStatus);
        // The trust database sits inside the installed skill folder and records the source as
        // owner/repo?path=<skill folder>.
        var record = Assert.Single(SkillTrustService.GetInstallationRecords(Path.Combine(personal, "meeting-notes", ".trust_db.json")));
        Assert.Equal("exampleowner/skills?path=skills/meeting-notes", record.Source);
        Assert.True(File.Exists(Path.Combine(personal, "meeting-notes", "SKILL.md")));

        // A new commit of a skill the trust database already holds installs without the review dialog.
        File.AppendAllText(Path.Combine(data, "github", "exampleowner", "skills", "skills", "meeting-notes", "SKILL.md"), "Keep it short.\n");
        // meeting-notes is still ticked from round 1. No handler or dialog click answers here, so
        // the install below shows that no review was requested.
        await import.ImportSelectedGitHubCommand.ExecuteAsync(null);
        Assert.EndsWith("Keep it short.\n", File.ReadAllText(Path.Combine(personal, "meeting-notes", "SKILL.md")));

        // A trusted source installs without the review dialog.
        Config.UpdateSetting("Skills:TrustedSources", """["exampleowner/skills"]""");
        import.GitHubCandidates.First(c => c.Name == "changelog").IsSelected = true;
        // changelog was never reviewed; it installs because its source is now listed as trusted.
        await import.ImportSelectedGitHubCommand.ExecuteAsync(null);
        // Resets the shared setting so that later tests see no trusted source.
        Config.UpdateSetting("Skills:TrustedSources", "[]");
        Assert.True(File.Exists(Path.Combine(personal, "changelog", "SKILL.md")));
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_refused_audit_installs_nothing()
    {
        var env = new Env();
        var import = env.Import();
        import.SkillAuditRequested += _ => Task.FromResult(false);
        import.PasteContent = Pasted;
        // The handler refuses the audit, so no folder is created.
        await import.SavePastedCommand.ExecuteAsync(null);
        Assert.False(Directory.Exists(Path.Combine(env.Personal, "weekly-report")));
    }

    [AvaloniaFact]
    public async Task Update_check_shows_a_new_commit_for_review_and_applies_it_after_a_snapshot()
    {
        var env = new Env();
        var (server, data) = StartSources();
        using var _ = server;
        var import = env.Import();
        import.SkillAuditRequested += preview =>
        {
            // Records the installation with the preview's source and commit SHA, so the manager's
            // update check has something to compare against.
            var dir = Path.Combine(env.Personal, preview.Skill.Identifier);
            SkillTrustService.RecordInstallation(SkillTrustService.ComputeTrustDbPath(dir)!, preview.Source!, preview.CommitSha!, dir);
            return Task.FromResult(true);
        };
        import.GitHubInput = "exampleowner/skills?path=skills/meeting-notes";
        await import.FetchGitHubCommand.ExecuteAsync(null);
        import.GitHubCandidates[0].IsSelected = true;
        await import.ImportSelectedGitHubCommand.ExecuteAsync(null);

        var manager = env.Manager();
        manager.SelectedRow = Assert.Single(manager.PersonalRows);
        UpdateInfo? reviewed = null;
        manager.UpdateReviewRequested += info => { reviewed = info; return Task.FromResult(true); };
        // The remote commit still matches the recorded one, so no review is requested.
        await manager.CheckForUpdateCommand.ExecuteAsync(null);
        Assert.Null(reviewed);

        File.AppendAllText(Path.Combine(data, "github", "exampleowner", "skills", "skills", "meeting-notes", "SKILL.md"), "Keep it short.\n");
        await manager.CheckForUpdateCommand.ExecuteAsync(null);
        Assert.NotNull(reviewed);
        Assert.EndsWith("Keep it short.\n", manager.EditorContent);
        Assert.True(manager.SelectedHasSnapshots);
    }

    [AvaloniaFact]
    public async Task Catalog_search_installs_a_skill_and_the_MCP_registry_and_subagents_write_into_the_workspace()
    {
        var env = new Env();
        var (server, _) = StartSources();
        using var _ = server;
        var import = env.Import();
        import.EnsureCatalogSourcesPopulated();
        import.SelectedCatalogSource = "skillsmp.com";
        import.CatalogQuery = "meeting";
        await import.BrowseCatalogCommand.ExecuteAsync(null);
        // Exactly one search result matches; installing it writes to the personal folder.
        await import.InstallCatalogSkillCommand.ExecuteAsync(Assert.Single(import.CatalogResults));
        Assert.True(File.Exists(Path.Combine(env.Personal, "meeting-notes", "SKILL.md")));

        import.McpQuery = "files";
        await import.SearchMcpCommand.ExecuteAsync(null);
        // MCP installs go to the workspace's .synenia/mcp_servers.json, under mcpServers, keyed by
        // the server's qualified name.
        await import.InstallMcpCommand.ExecuteAsync(Assert.Single(import.McpResults));
        var servers = JsonNode.Parse(File.ReadAllText(Path.Combine(env.Workspace, ".synenia", "mcp_servers.json")))!["mcpServers"]!;
        Assert.Equal("npx", (string?)servers["@example/filesystem"]!["command"]);

        import.SubagentGitHubInput = "exampleowner/skills";
        // Subagents fetched from the repository are written into the workspace's .claude/agents
        // folder.
        await import.FetchSubagentFromGitHubCommand.ExecuteAsync(null);
        Assert.True(File.Exists(Path.Combine(env.Workspace, ".claude", "agents", "reviewer.md")));
    }

    [AvaloniaFact]
    public async Task Test_run_and_scheduled_task_run_the_skill_through_the_LLM()
    {
        var env = new Env();
        using var llm = WysiwygEditorTests.StartLlm();
        SkillLibrary.Install(SkillLibrary.WorkspaceRoot(env.Workspace), "shorten", new Dictionary<string, byte[]>
        {
            ["SKILL.md"] = "---\nname: shorten\n---\n\nShorten the text.\n"u8.ToArray(),
        });
        var manager = env.Manager();
        manager.SelectedRow = manager.WorkspaceRows[0];
        manager.TestInput = "This is really a very long sentence.";
        await manager.RunTestCommand.ExecuteAsync(null);
        // An empty output, or one containing "failed", counts as a failed run here.
        Assert.False(string.IsNullOrEmpty(manager.TestOutput));
        Assert.DoesNotContain("failed", manager.TestOutput);

        Directory.CreateDirectory(Path.Combine(env.Workspace, ".synenia"));
        // The first task is valid and writes to a path relative to the workspace; the second names
        // a skill that does not exist.
        File.WriteAllText(Path.Combine(env.Workspace, ".synenia", "scheduled-tasks.json"),
            """[{"name":"Digest","skill":"shorten","schedule":"0 8 * * 1-5","input":"This is really a very long sentence.","output":"out/digest.md"},{"name":"Gone","skill":"missing","schedule":"0 8 * * *"}]""");
        var scheduler = new SkillSchedulerViewModel(env.Library, new AiEditorActionsService(Config, env.Sidebar), env.Sidebar,
            HeadlessApp.Services.GetRequiredService<IDispatcherService>());
        // Runs the task at once, whatever its schedule. The assert below expects the same text as
        // the manual test run on the same input.
        await scheduler.RunNowCommand.ExecuteAsync(scheduler.Tasks[0]);
        Assert.NotNull(scheduler.Tasks[0].LastRunDisplay);
        Assert.False(scheduler.Tasks[0].HasError);
        Assert.Equal(manager.TestOutput, File.ReadAllText(Path.Combine(env.Workspace, "out", "digest.md")));

        // Running at the second task's own NextRun makes it due, and it ends with an error
        // mentioning "not found".
        await scheduler.RunDueAsync(scheduler.Tasks[1].NextRun!.Value);
        Assert.Contains("not found", scheduler.Tasks[1].Task.LastError);
        await scheduler.ToggleEnabledCommand.ExecuteAsync(scheduler.Tasks[0]);
        await scheduler.DeleteCommand.ExecuteAsync(scheduler.Tasks[1]);
        // Load rereads scheduled-tasks.json, so these asserts show that the toggle, the delete and
        // the last run were written back.
        scheduler.Load();
        Assert.False(Assert.Single(scheduler.Tasks).Task.Enabled);
        Assert.NotNull(scheduler.Tasks[0].Task.LastRun);
    }

    [Fact]
    public void Cron_finds_the_next_matching_minute_across_days()
    {
        // Friday 17:50 → the next weekday slot of "every 15 min, 9-17h, Mon-Fri" is Monday 09:00.
        Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), Cron.Next("*/15 9-17 * * 1-5", new DateTime(2026, 12, 11, 17, 50, 0)));
        // From 17:30 the next quarter-hour within hours 9 to 17 is 17:45 on the same weekday.
        Assert.Equal(new DateTime(2026, 12, 11, 17, 45, 0), Cron.Next("*/15 9-17 * * 1-5", new DateTime(2026, 12, 11, 17, 30, 0)));
        // 61 lies outside the minute range 0 to 59, so no next time exists and Next returns null.
        Assert.Null(Cron.Next("61 * * * *", DateTime.Now));
    }

    [AvaloniaFact]
    public async Task New_skill_dialog_writes_its_description_into_the_skill()
    {
        var env = new Env();
        var vm = env.Manager();
        var page = new SkillsManagerPage { DataContext = vm };
        var window = new Window { Content = page };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The New skill button is found by its tooltip and tapped like a real pointer.
        ProjectsTests.Tap(window, page.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "New skill"));
        var dialog = await WaitFor(() => window.OwnedWindows.OfType<NewSkillDialog>().FirstOrDefault());
        // Text boxes with no templated parent are the dialog's own fields, in order name then
        // description.
        var boxes = dialog.GetVisualDescendants().OfType<TextBox>().Where(b => b.TemplatedParent is null).ToList();
        (boxes[0].Text, boxes[1].Text) = ("Weekly digest", "Sums up the week.");
        // Create closes the dialog; the skill is then created asynchronously, hence WaitFor.
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Create").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var row = await WaitFor(() => vm.PersonalRows.FirstOrDefault());
        // The name "Weekly digest" gives the folder weekly-digest in the personal folder.
        Assert.Equal(Path.Combine(env.Personal, "weekly-digest"), row.Skill.Path);
        Assert.Equal("Sums up the week.", row.Skill.Description);
        window.Close();
    }

    [AvaloniaFact]
    public async Task MCP_registry_paging_stops_at_the_last_page_and_a_new_search_starts_on_the_first()
    {
        var env = new Env();
        var (server, data) = StartSources();
        using var _ = server;
        // Eleven servers in all: two pages of ten.
        for (var i = 0; i < 9; i++)
            File.WriteAllText(Path.Combine(data, "mcp", $"extra{i}.json"), $$"""{"qualifiedName":"@example/extra{{i}}","displayName":"Extra {{i}}","description":"A spare server"}""");
        var import = env.Import();
        // The dialog is shown directly, without a page or owner window.
        var dialog = new SkillImportDialog { DataContext = import };
        dialog.Show();
        dialog.GetVisualDescendants().OfType<TabItem>().First(t => t.Header as string == "MCP registry").IsSelected = true;
        Dispatcher.UIThread.RunJobs();
        // Taken once, after the MCP tab is shown, and reused by Press.
        var buttons = dialog.GetVisualDescendants().OfType<Button>().ToList();
        async Task Press(string label)
        {
            // IsEffectivelyVisible picks the button on the visible tab when other tabs carry the
            // same label.
            ProjectsTests.Tap(dialog, buttons.First(b => b.Content as string == label && b.IsEffectivelyVisible));
            await SettingsTests.WaitForAsync(() => !import.IsSearchingMcp);
        }

        await Press("Search");
        await Press("Next ›");
        // A second Next on the last page stays on page 2.
        await Press("Next ›");
        Assert.Equal("1 server(s), page 2 of 2.", import.McpStatus);
        dialog.GetVisualDescendants().OfType<TextBox>().First(b => b.Watermark == "Search MCP servers…").Text = "files";
        await Press("Search");
        // A new search starts again on page 1, and "files" matches one server.
        Assert.Equal("1 server(s), page 1 of 1.", import.McpStatus);
        dialog.Close();
    }

    [AvaloniaFact]
    public async Task Disabled_skill_does_not_run_on_its_schedule()
    {
        var env = new Env();
        SkillLibrary.Install(SkillLibrary.WorkspaceRoot(env.Workspace), "shorten", new Dictionary<string, byte[]>
        {
            ["SKILL.md"] = "---\nname: shorten\n---\n\nShorten the text.\n"u8.ToArray(),
        });
        var manager = env.Manager();
        manager.SelectedRow = manager.WorkspaceRows[0];
        // Disables the skill before the scheduler reads its tasks.
        manager.ToggleEnabledCommand.Execute(null);
        Directory.CreateDirectory(Path.Combine(env.Workspace, ".synenia"));
        File.WriteAllText(Path.Combine(env.Workspace, ".synenia", "scheduled-tasks.json"),
            """[{"name":"Digest","skill":"shorten","schedule":"* * * * *","input":"A long sentence.","output":"out/digest.md"}]""");
        var scheduler = new SkillSchedulerViewModel(env.Library, new AiEditorActionsService(Config, env.Sidebar), env.Sidebar,
            HeadlessApp.Services.GetRequiredService<IDispatcherService>());

        await scheduler.RunDueAsync(scheduler.Tasks[0].NextRun!.Value);
        // Re-enables the skill after the run; the asserts check what the disabled run left behind.
        manager.ToggleEnabledCommand.Execute(null);
        Assert.Equal("Skill 'shorten' is disabled.", scheduler.Tasks[0].Task.LastError);
        // The disabled skill produced no output file.
        Assert.False(File.Exists(Path.Combine(env.Workspace, "out", "digest.md")));
    }
}
