/*
 * Builds and caches the main window's content pages and runs its workspace, agent-tool and browser
 * commands. Each Create method makes a page view, resolves or constructs its view model from
 * _serviceProvider, and sets that view model as the page's DataContext. InvalidateCachedPages
 * drops most cached pages and rebuilds only the one for SelectedNavigationItem. Changes in the
 * projects view model are passed on as this view model's own notifications, and
 * SyncCommandCenterWorkspace keeps the Command Center's workspace root on the open project. Agent
 * tool toggles are read from and written back to _config.AgentAllowedTools as a comma-separated
 * list. The browser commands start a Chromium-based browser with either a dedicated profile or the
 * default profile plus a debug port, and report progress through BrowserProfileStatus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Messages;
using Synenia.App.Core.Models;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Cdp;
using Synenia.App.Core.Services.ComputerUse;
using Synenia.App.Core.ViewModels;
using Synenia.App.Avalonia.ViewModels.Pages;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Synenia.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IRecipient<SidebarFileSelectedMessage>
{
    /// <summary>
    /// Returns the shared settings page after setting which category it shows, so a navigation
    /// entry such as Integrations can open Settings at a given section.
    /// </summary>
    private object SelectSettingsCategory(NavigationPage targetPage, SettingsCategory category)
    {
        // The type test is also true when _settingsPage is null, so the page is created on first
        // use and then reused.
        if (_settingsPage is not SettingsPage)
            _settingsPage = new SettingsPage();

        Settings.ActiveCategory = category;

        // Keep the menu selection in sync.
        var menuItem = NavigationItems.FirstOrDefault(n => n.Page == targetPage);
        // The menu item for targetPage is assigned only when one exists and differs from the
        // current selection; if no item matches, the selection stays as it is.
        if (menuItem != null && SelectedNavigationItem != menuItem)
            SelectedNavigationItem = menuItem;

        return _settingsPage;
    }

    /// <summary>
    /// Creates the projects page, stores its view model in _projectsVm and wires its events into
    /// this view model's notifications.
    /// </summary>
    private ProjectsPage CreateProjectsPage()
    {
        var page = new ProjectsPage();
        var vm = _serviceProvider.GetRequiredService<ProjectsViewModel>();
        vm.IsMobile = IsMobile;
        // Initialization is started but not awaited, so the page is returned while the projects
        // view model is still loading.
        _ = vm.InitializeCommand.ExecuteAsync(null);
        page.DataContext = vm;
        _projectsVm = vm;

        // Any change to the open tab collection, whether added, removed or reset, refreshes this
        // view model's tab bindings.
        vm.OpenTabs.CollectionChanged += (_, _) => NotifyTabsChanged();

        // Maps each relevant projects property to the main-window properties that depend on it.
        // For example, a CurrentProject change refreshes the breadcrumb and also moves the Command
        // Center's workspace root. Property names not listed in the switch are ignored.
        vm.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(ProjectsViewModel.CurrentFileName):
                    OnPropertyChanged(nameof(CurrentBreadcrumb));
                    OnPropertyChanged(nameof(HasBreadcrumb));
                    break;
                case nameof(ProjectsViewModel.CurrentProject):
                    OnPropertyChanged(nameof(CurrentBreadcrumb));
                    OnPropertyChanged(nameof(HasBreadcrumb));
                    SyncCommandCenterWorkspace();
                    break;
                case nameof(ProjectsViewModel.IsProjectOpen):
                    SyncCommandCenterWorkspace();
                    OnPropertyChanged(nameof(ShowTabBar));
                    break;
                case nameof(ProjectsViewModel.WordCount):
                    OnPropertyChanged(nameof(WordCount));
                    break;
                case nameof(ProjectsViewModel.CharCount):
                    OnPropertyChanged(nameof(CharCount));
                    break;
                case nameof(ProjectsViewModel.ReadingTime):
                    OnPropertyChanged(nameof(ReadingTime));
                    break;
                case nameof(ProjectsViewModel.IsFileOpen):
                    OnPropertyChanged(nameof(HasFileStats));
                    break;
            }
        };

        // These are raised here because _projectsVm has just been assigned, so bindings that were
        // read before it existed pick up the new tabs.
        OnPropertyChanged(nameof(OpenTabs));
        OnPropertyChanged(nameof(HasOpenTabs));

        return page;
    }

    /// <summary>
    /// Clears every cached page except the projects and settings pages, plus the Command Center
    /// view model and the integrations view model. It then rebuilds only the page for the current
    /// navigation item.
    /// </summary>
    public void InvalidateCachedPages()
    {
        _commandCenterPage = null;
        // While this is null, SyncCommandCenterWorkspace and RefreshCommandCenterAgents do nothing
        // until a new Command Center page is created.
        _commandCenterVm = null;
        _scheduledChatsPage = null;
        _bridgeConnectionsPage = null;
        _bmdPage = null;
        _networkDrivesPage = null;
        _ollamaManagementPage = null;
        _computerUsePage = null;
        _agendaPage = null;
        _mailPage = null;
        _calendarPage = null;
        _contactsPage = null;
        _skillsManagerPage = null;
        _routinesPage = null;
        _twinInspectorPage = null;
        _knowledgeTwinPage = null;
        _codeGraphPage = null;
        _pagesPage = null;
        _integrationsViewModel = null;
        if (SelectedNavigationItem != null)
        {
            // Each case creates a page only if its cache field is empty, so the projects and
            // settings pages kept above are reused. Integrations goes through
            // SelectSettingsCategory, and an unknown page sets the view to null.
            CurrentPageView = SelectedNavigationItem.Page switch
            {
                NavigationPage.Projects => _projectsPage ??= CreateProjectsPage(),
                NavigationPage.CodeGraph => _codeGraphPage ??= CreateCodeGraphPage(),
                NavigationPage.CommandCenter => _commandCenterPage ??= CreateCommandCenterPage(),
                NavigationPage.ScheduledChats => _scheduledChatsPage ??= CreateScheduledChatsPage(),
                NavigationPage.BridgeConnections => _bridgeConnectionsPage ??= CreateBridgeConnectionsPage(),
                NavigationPage.NetworkDrives => _networkDrivesPage ??= CreateNetworkDrivesPage(),
                NavigationPage.OllamaManagement => _ollamaManagementPage ??= CreateOllamaManagementPage(),
                NavigationPage.ComputerUse => _computerUsePage ??= CreateComputerUsePage(),
                NavigationPage.Agenda => _agendaPage ??= CreateAgendaPage(),
                NavigationPage.Mail => _mailPage ??= CreateMailPage(),
                NavigationPage.Calendar => _calendarPage ??= CreateCalendarPage(),
                NavigationPage.Contacts => _contactsPage ??= CreateContactsPage(),
                NavigationPage.SkillsManager => _skillsManagerPage ??= CreateSkillsManagerPage(),
                NavigationPage.Routines => _routinesPage ??= CreateRoutinesPage(),
                NavigationPage.TwinInspector => _twinInspectorPage ??= CreateTwinInspectorPage(),
                NavigationPage.KnowledgeTwin => _knowledgeTwinPage ??= CreateKnowledgeTwinPage(),
                NavigationPage.Integrations => SelectSettingsCategory(NavigationPage.Settings, SettingsCategory.Integrations),
                NavigationPage.Pages => _pagesPage ??= CreatePagesPage(),
                NavigationPage.Settings => _settingsPage ??= new SettingsPage(),
                _ => null,
            };
        }
    }

    private IntegrationsPageViewModel? _integrationsViewModel;
    /// <summary>
    /// Resolved from the container on first access and cached until InvalidateCachedPages clears
    /// the field.
    /// </summary>
    public IntegrationsPageViewModel IntegrationsViewModel => _integrationsViewModel ??= _serviceProvider.GetRequiredService<IntegrationsPageViewModel>();

    // ── Productivity (Mail / Calendar / Contacts) ─────────────────
    // Each page is DataContext'd to its DI-registered ViewModel.

    private MailPage CreateMailPage()
    {
        // Each productivity page follows the same pattern: a new view, its view model resolved
        // from the container, and nothing else wired.
        var page = new MailPage();
        var vm = _serviceProvider.GetRequiredService<MailViewModel>();
        page.DataContext = vm;
        return page;
    }

    private MailSignaturesPage CreateMailSignaturesPage()
    {
        var page = new MailSignaturesPage();
        var vm = _serviceProvider.GetRequiredService<MailSignaturesViewModel>();
        page.DataContext = vm;
        return page;
    }

    private CalendarPage CreateCalendarPage()
    {
        var page = new CalendarPage();
        var vm = _serviceProvider.GetRequiredService<CalendarViewModel>();
        page.DataContext = vm;
        return page;
    }

    private ContactsPage CreateContactsPage()
    {
        var page = new ContactsPage();
        var vm = _serviceProvider.GetRequiredService<ContactsViewModel>();
        page.DataContext = vm;
        return page;
    }

    private AgendaPage CreateAgendaPage()
    {
        var page = new AgendaPage();
        var vm = _serviceProvider.GetRequiredService<AgendaViewModel>();
        page.DataContext = vm;
        return page;
    }

    private SkillsManagerPage CreateSkillsManagerPage()
    {
        var page = new SkillsManagerPage();
        var vm = _serviceProvider.GetRequiredService<SkillsManagerViewModel>();
        page.DataContext = vm;
        return page;
    }

    private RoutinesPage CreateRoutinesPage()
    {
        var page = new RoutinesPage();
        var vm = _serviceProvider.GetRequiredService<RoutinesViewModel>();
        page.DataContext = vm;
        return page;
    }

    private TwinInspectorPage CreateTwinInspectorPage()
    {
        var page = new TwinInspectorPage();
        var vm = _serviceProvider.GetRequiredService<TwinInspectorViewModel>();
        page.DataContext = vm;
        return page;
    }

    private KnowledgeTwinPage CreateKnowledgeTwinPage()
    {
        var page = new KnowledgeTwinPage();
        var vm = _serviceProvider.GetRequiredService<KnowledgeTwinPageViewModel>();
        page.DataContext = vm;
        return page;
    }

    /// <summary>The Command Center's view model, shown by both the Command Center tab and the Command Center page.</summary>
    public CommandCenterViewModel CommandCenter => (CommandCenterViewModel)(_commandCenterPage ??= CreateCommandCenterPage()).DataContext!;

    /// <summary>
    /// _commandCenterVm must be assigned before the sync and refresh calls below, because both
    /// return early while it is null.
    /// </summary>
    private CommandCenterPage CreateCommandCenterPage()
    {
        var page = new CommandCenterPage();
        var vm = _serviceProvider.GetRequiredService<CommandCenterViewModel>();
        vm.IsMobile = IsMobile;

        // Mobile: Default the sessions panel to collapsed on first load.
        if (IsMobile)
        {
            // Only the mobile layout changes the panel state; on desktop the view model's own
            // default stays as it is.
            vm.IsSessionsPanelOpen = false;
        }

        // Settings requests raised by the Command Center are routed to this view model's
        // NavigateToSettings.
        vm.OpenSettingsRequested += NavigateToSettings;
        _commandCenterVm = vm;

        // Give the Command Center the active project as its working directory.
        SyncCommandCenterWorkspace();
        RefreshCommandCenterAgents();

        page.DataContext = vm;
        return page;
    }

    /// <summary>Passes the active project's path to the Command Center as its workspace root.
    /// Passes null when no project is open.</summary>
    private void SyncCommandCenterWorkspace()
    {
        if (_commandCenterVm == null) return;
        // Example: with a project open at some path P, the workspace root is P. With IsProjectOpen
        // false, or no projects view model yet, it is null even if CurrentProject still holds a
        // value.
        var workspaceRoot = _projectsVm?.IsProjectOpen == true
            ? _projectsVm.CurrentProject?.Path
            : null;
        _commandCenterVm.ApplyWorkspaceRoot(workspaceRoot);
    }

    private CodeGraphPage CreateCodeGraphPage()
    {
        return new CodeGraphPage
        {
            DataContext = _serviceProvider.GetRequiredService<CodeGraphPageViewModel>(),
        };
    }

    private ComputerUsePage CreateComputerUsePage()
    {
        var page = new ComputerUsePage();
        // This view model is built directly from four container services, so each newly created
        // page gets its own instance.
        var vm = new ComputerUseViewModel(
            _serviceProvider.GetRequiredService<ComputerUseAgent>(),
            _serviceProvider.GetRequiredService<ConfigurationService>(),
            _serviceProvider.GetRequiredService<IDispatcherService>(),
            _serviceProvider.GetRequiredService<IWindowService>());
        page.DataContext = vm;
        return page;
    }

    private ScheduledChatsPage CreateScheduledChatsPage()
    {
        var page = new ScheduledChatsPage();
        var vm = _serviceProvider.GetRequiredService<ScheduledChatsViewModel>();
        page.DataContext = vm;
        return page;
    }

    private BridgeConnectionsPage CreateBridgeConnectionsPage()
    {
        var page = new BridgeConnectionsPage();
        var vm = _serviceProvider.GetRequiredService<BridgeConnectionsViewModel>();
        page.DataContext = vm;
        // As with the projects page, InitializeCommand is started without awaiting, after the
        // DataContext is set.
        _ = vm.InitializeCommand.ExecuteAsync(null);
        return page;
    }

    private BmdPage CreateBmdPage()
    {
        var page = new BmdPage();
        var vm = _serviceProvider.GetRequiredService<BmdViewModel>();
        page.DataContext = vm;
        _ = vm.InitializeCommand.ExecuteAsync(null);
        return page;
    }

    private NetworkDrivesPage CreateNetworkDrivesPage()
    {
        var page = new NetworkDrivesPage();
        var vm = _serviceProvider.GetRequiredService<NetworkDrivesViewModel>();
        page.DataContext = vm;
        _ = vm.InitializeCommand.ExecuteAsync(null);
        return page;
    }

    private OllamaManagementPage CreateOllamaManagementPage()
    {
        var page = new OllamaManagementPage();
        var vm = _serviceProvider.GetRequiredService<OllamaManagementViewModel>();
        page.DataContext = vm;
        _ = vm.InitializeCommand.ExecuteAsync(null);
        return page;
    }

    /// <summary>
    /// Updates each CLI agent's detected flag by passing its configured path setting and a command
    /// name to CliAgentDetector.IsAvailable.
    /// </summary>
    private void RefreshCliDetection()
    {
        IsClaudeCodeDetected = CliAgentDetector.IsAvailable(CliClaudeCodePath, "claude");
        IsGeminiCliDetected = CliAgentDetector.IsAvailable(CliGeminiCliPath, "gemini");
        IsOpenCodeDetected = CliAgentDetector.IsAvailable(CliOpenCodePath, "opencode");
        IsAiderDetected = CliAgentDetector.IsAvailable(CliAiderPath, "aider");
        IsClineDetected = CliAgentDetector.IsAvailable(CliClinePath, "cline");
        IsContinueDetected = CliAgentDetector.IsAvailable(CliContinuePath, "continue");
        IsCursorAgentDetected = CliAgentDetector.IsAvailable(CliCursorAgentPath, "cursor-agent");
        IsCodexCliDetected = CliAgentDetector.IsAvailable(CliCodexCliPath, "codex");
        IsOpenClawDetected = CliAgentDetector.IsAvailable(CliOpenClawPath, "openclaw");
    }

    private void RefreshCommandCenterAgents()
    {
        // The refresh is started and not awaited; with no Command Center view model it is skipped.
        _commandCenterVm?.RefreshCliAgentsAsync();
    }

    /// <summary>
    /// Rebuilds the tool toggle list from SyneniaAgentToolCatalog, enabling each tool named in
    /// AgentAllowedTools. Example: a stored value of "read, write" gives the set {read, write}, so
    /// only those two tools are enabled.
    /// </summary>
    private void InitializeSyneniaAgentTools()
    {
        var enabledNames = (_config.AgentAllowedTools ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet();
        var allEnabled = enabledNames.Count == 0; // empty = no restriction
        // The list is cleared first, so calling this again does not duplicate entries.
        SyneniaAgentToolToggles.Clear();
        foreach (var (name, description, requiresApproval) in SyneniaAgentToolCatalog)
        {
            var toggle = new AgentToolToggle
            {
                Name = name,
                Description = description,
                RequiresApproval = requiresApproval,
                IsEnabled = allEnabled || enabledNames.Contains(name),
            };
            // Any property change on a toggle rewrites the whole allowed-tools setting from the
            // current list.
            toggle.PropertyChanged += (_, _) => PersistSyneniaAgentToolToggles();
            SyneniaAgentToolToggles.Add(toggle);
        }
    }

    private void PersistSyneniaAgentToolToggles()
    {
        // Example: with only the toggles for read and write enabled, the setting becomes
        // "read,write", in catalog order.
        var names = SyneniaAgentToolToggles.Where(t => t.IsEnabled).Select(t => t.Name);
        _config.AgentAllowedTools = string.Join(",", names);
    }

    /// <summary>Creates the requested project-memory file or folder under the default
    /// working directory if missing, then opens it with the shell.</summary>
    [RelayCommand]
    private async Task OpenSyneniaWorkspaceFileAsync(string which)
    {
        // Every workspace file or folder lives under the default working directory, so nothing
        // happens without one except the info dialog.
        var projectPath = _config.DefaultWorkingDirectory;
        if (string.IsNullOrEmpty(projectPath))
        {
            await _dialogs.ShowInfoAsync("Set the default working directory first (Settings → Connection).", "No project");
            return;
        }

        // Maps the command parameter to a path relative to the project; an unrecognized value
        // returns without any message.
        var relative = which switch
        {
            "memory" => ".synenia/memory.md",
            "instructions" => ".synenia/instructions.md",
            "commands" => ".synenia/commands",
            "hooks" => ".synenia/hooks.json",
            _ => null,
        };
        if (relative == null) return;

        var path = Path.Combine(projectPath, relative);
        // Names ending in .md or .json are treated as files; commands has neither ending and is
        // created as a folder.
        if (relative.EndsWith(".md") || relative.EndsWith(".json"))
        {
            // Creates the parent folder first, because writing the file would fail if that folder
            // is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Existing files are never overwritten; the starter text is written only when the file
            // is absent.
            if (!File.Exists(path))
            {
                // The hooks file starts with empty pre_tool and post_tool lists, instructions gets
                // its own template, and memory falls through to the default text.
                var fresh = which switch
                {
                    "hooks" => "{\n  \"hooks\": {\n    \"pre_tool\": [],\n    \"post_tool\": []\n  }\n}\n",
                    "instructions" =>
                        "# Project instructions\n\nRules for the AI agent in THIS project — tone, conventions, what to do or\n" +
                        "avoid, and project-specific facts. The agent reads this on every run and\ntreats it as authoritative.\n\n- \n",
                    _ => "# Synenia Project Memory\n\nShared context all agents read before acting.\n",
                };
                await File.WriteAllTextAsync(path, fresh);
            }
        }
        else
        {
            Directory.CreateDirectory(path);
        }

        // Opening through the shell lets the operating system choose the program for the file or
        // folder; a failure is shown as an error dialog.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { await _dialogs.ShowErrorAsync(ex.Message, "Failed to open"); }
    }

    /// <summary>Shows the agent audit log for the default working directory, if the
    /// audit dialog service is registered.</summary>
    [RelayCommand]
    private async Task OpenSyneniaAgentAuditLogAsync()
    {
        // GetService returns null when the type is not registered, so the pattern check fails and
        // the command quietly does nothing.
        if (_serviceProvider.GetService(typeof(IAgentAuditDialogService)) is not IAgentAuditDialogService dialog)
            return;
        var projectPath = _config.DefaultWorkingDirectory;
        if (string.IsNullOrEmpty(projectPath))
            return;
        await dialog.ShowAsync(projectPath);
    }

    /// <summary>'dedicated' | 'attach' | 'default' — see AppConfig.BrowserProfileMode.</summary>
    private void SetBrowserProfileMode(string mode)
    {
        // Choosing the current mode again returns early, leaving the status text unchanged.
        if (_config.BrowserProfileMode == mode)
            return;

        // Both the stored configuration and the bound property are updated so the setting persists
        // and the UI reflects it.
        _config.BrowserProfileMode = mode;
        BrowserProfileMode = mode;
        // The attach message includes the configured debug port. An unrecognized mode is still
        // stored, but the status becomes empty.
        BrowserProfileStatus = mode switch
        {
            "dedicated" => "Dedicated Synenia profile will be used on the next browser command.",
            "attach" => $"Attach mode: a browser with --remote-debugging-port={_config.BrowserDebugPort} must be started manually.",
            "default" => "Default profile: the everyday browser must be closed before launching.",
            _ => "",
        };
    }

    /// <summary>Launches a browser with the dedicated Synenia profile — first-time setup so
    /// the user can log in once; everything afterwards reuses the
    /// same profile (see AppConfig.DedicatedBrowserProfilePath).</summary>
    [RelayCommand]
    private async Task OpenDedicatedBrowserForLoginAsync()
    {
        try
        {
            var profilePath = _config.DedicatedBrowserProfilePath;
            // Creating a directory that already exists has no effect, so repeated logins reuse the
            // same profile folder.
            Directory.CreateDirectory(profilePath);
            var browser = BrowserDetector.GetPreferredBrowser(_config.BrowserPreferred);
            if (browser == null)
            {
                BrowserProfileStatus = "No Chromium-based browser found.";
                return;
            }
            var info = new System.Diagnostics.ProcessStartInfo(browser.Path)
            {
                UseShellExecute = false,
                CreateNoWindow = false,
            };
            // Passing each flag as a separate ArgumentList entry means a profile path containing
            // spaces stays one argument. The last entry opens a sign-in page.
            info.ArgumentList.Add($"--user-data-dir={profilePath}");
            info.ArgumentList.Add("--no-first-run");
            info.ArgumentList.Add("--no-default-browser-check");
            info.ArgumentList.Add("https://accounts.google.com/");
            System.Diagnostics.Process.Start(info);
            BrowserProfileStatus = "Browser opened with dedicated profile. Log in — your sessions will be preserved.";
            _logger.Information("Opened dedicated Synenia browser profile at {Path}", profilePath);
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open dedicated browser profile");
            BrowserProfileStatus = $"Error: {ex.Message}";
        }
    }

    /// <summary>Restarts the user's preferred browser with its default profile and the
    /// debug port. Asks for user confirmation if the browser is already running.</summary>
    [RelayCommand]
    private async Task StartDefaultBrowserWithDebugAsync()
    {
        try
        {
            var browser = BrowserDetector.GetPreferredBrowser(_config.BrowserPreferred);
            if (browser == null)
            {
                BrowserProfileStatus = "No Chromium-based browser found.";
                return;
            }

            var port = _config.BrowserDebugPort;
            // If the debug port already answers, there is nothing to start, so the method reports
            // that and returns.
            if (await BrowserDetector.IsDebugPortActiveAsync(port))
            {
                BrowserProfileStatus = $"{browser.Name} is already running on debug port {port}.";
                return;
            }

            // A browser that is running without the debug port must be closed first, and only
            // after the user confirms.
            var isRunning = BrowserDetector.IsBrowserRunning(browser.Type);
            if (isRunning)
            {
                var confirmed = await _dialogs.ShowConfirmAsync(
                    $"{browser.Name} is currently running without the debug interface. Should Synenia close the browser and restart it with the debug port enabled? Unsaved tabs may be lost.",
                    $"Restart {browser.Name}?");

                if (!confirmed)
                {
                    BrowserProfileStatus = "Cancelled. Please close the browser yourself, or use the dedicated profile.";
                    return;
                }

                // Gracefully close running processes.
                var processes = System.Diagnostics.Process.GetProcesses();
                foreach (var proc in processes)
                {
                    try
                    {
                        // Matches processes whose name contains the browser type's name, and for
                        // Chrome also any name containing chrome. Errors from processes that
                        // cannot be inspected are swallowed so the loop continues.
                        if (proc.ProcessName.Contains(browser.Type.ToString(), StringComparison.OrdinalIgnoreCase) ||
                            (browser.Type == BrowserType.Chrome && proc.ProcessName.Contains("chrome", StringComparison.OrdinalIgnoreCase)))
                        {
                            // CloseMainWindow asks the window to close rather than killing the
                            // process, so the browser can shut down normally.
                            proc.CloseMainWindow();
                        }
                    }
                    catch { }
                }

                // Give the browser 1500ms to close.
                await Task.Delay(1500);
            }

            // The profile folder is passed only when the detector returns a path that exists;
            // otherwise the browser starts with its built-in default.
            var profilePath = BrowserDetector.GetDefaultProfilePath(browser.Type);
            var info = new System.Diagnostics.ProcessStartInfo(browser.Path)
            {
                UseShellExecute = false,
                CreateNoWindow = false,
            };
            info.ArgumentList.Add($"--remote-debugging-port={port}");
            info.ArgumentList.Add("--no-first-run");
            info.ArgumentList.Add("--no-default-browser-check");
            if (!string.IsNullOrEmpty(profilePath) && Directory.Exists(profilePath))
            {
                info.ArgumentList.Add($"--user-data-dir={profilePath}");
            }

            // The process is started without waiting; whether it worked is judged by the debug
            // port in the polling loop below.
            System.Diagnostics.Process.Start(info);

            // Poll 20 times (each 250ms, max. 5s total).
            for (var i = 0; i < 20; i++)
            {
                if (await BrowserDetector.IsDebugPortActiveAsync(port))
                {
                    BrowserProfileStatus = $"{browser.Name} is now running with debug port {port} and your real profile.";
                    _logger.Information("Default browser relaunched with debug port {Port}", port);
                    return;
                }
                await Task.Delay(250);
            }

            // Reached only after all 20 checks failed, which is about five seconds of waiting plus
            // the time of the checks.
            BrowserProfileStatus = $"{browser.Name} started, but debug port {port} is not responding. Please check the logs.";
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown in the status text instead of being rethrown from
            // the command.
            _logger.Error(ex, "Failed to start default browser with debug port");
            BrowserProfileStatus = $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Example on Windows: %LOCALAPPDATA%\Synenia\Logs. The folder is created on demand before
    /// opening.
    /// </summary>
    public string LogsFolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synenia", "Logs");

    /// <summary>
    /// Opens the log folder in the platform's file manager, creating the folder first so the opener
    /// has a path that exists.
    /// </summary>
    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            var path = LogsFolderPath;
            Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open",
                UseShellExecute = OperatingSystem.IsWindows(),
                ArgumentList = { path },
            });
            _logger.Information("Opened logs folder at {Path}", path);
        }
        catch (Exception ex)
        {
            // A failure to open is only logged; the user sees no dialog.
            _logger.Error(ex, "Failed to open logs folder");
        }
    }
}
