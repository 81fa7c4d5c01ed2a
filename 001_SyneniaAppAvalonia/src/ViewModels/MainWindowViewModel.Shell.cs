/*
 * Holds the main window view model's injected services, its fields for settings view models and
 * page views, and its start-up work. InitializeAsync hands the update service and account manager
 * to the UI thread and sets up browser auth. It then awaits the connection test, CLI websocket,
 * capability detection and delayed update check in that order. RegisterNavigationCommands fills
 * the command palette with an entry per navigation item, entries for pages only the palette
 * reaches, and view and system actions. SwitchTab opens a file tab through the projects view model
 * and shows the projects page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>The main window view model's injected services, caches and start-up members.</summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Services received by the view model; _serviceProvider is also used to resolve view models on
    /// demand, as for the Processes page.
    /// </summary>
    private readonly ConfigurationService _config;
    private readonly AvaloniaThemeService _themeService;
    private readonly AvaloniaLocalizationService _localizationService;
    private readonly IDispatcherService _dispatcher;
    private readonly IMessageDialogService _dialogs;
    private readonly IFileDialogService _fileDialogs;
    private readonly IServiceProvider _serviceProvider;
    private readonly CliProcessService _cliProcessService;
    private readonly McpServerService _mcpServerService;
    private readonly McpClientService _mcpClientService;
    private readonly UpdateService _updateService;
    private readonly CommandPaletteService _commandPalette;
    private readonly SidebarViewModel _sidebar;

    /// <summary>
    /// Settings view models held by the window; they are nullable, so each stays null until
    /// assigned and readers must check for null.
    /// </summary>
    private Synenia.App.Core.Services.Knowledge.KnowledgeSettings? _knowledgeSettings;
    private Synenia.App.Avalonia.ViewModels.Vault.VaultIndicatorViewModel? _vaultIndicator;
    private LlmSettingsViewModel? _llmSettings;
    private Synenia.App.Core.Services.Llm.ImageSettings? _imageSettings;
    private Synenia.App.Core.Services.Llm.AiEditorActionsService? _aiEditorActions;
    private SkillSchedulerViewModel? _skillScheduler;
    private RagStatusViewModel? _ragStatus;
    private OllamaSettingsViewModel? _ollamaSettings;
    private DatabaseBridgeSettingsViewModel? _dbBridgeSettings;
    private McpClientSettingsViewModel? _mcpClientSettings;
    private McpCatalogViewModel? _mcpCatalog;
    private AgentBridgeViewModel? _agentBridge;
    private RestApiSettingsViewModel? _restApiSettings;
    private EmailRagSettingsViewModel? _emailRag;
    private SkillsSettingsViewModel? _skillsSettings;
    private SandboxSettingsViewModel? _sandboxSettings;
    private SettingsViewModel? _settings;
    private OnboardingViewModel? _onboarding;
    private ProfileSettingsViewModel? _profileSettings;
    private SwissTrustLayerSettingsViewModel? _swissTrustLayer;

    /// <summary>
    /// Page views kept once built, so returning to a page reuses the same instance with its state;
    /// the palette entries below fill several of them with ??= on first use.
    /// </summary>
    private ProjectsPage? _projectsPage;
    private CommandCenterPage? _commandCenterPage;
    private ScheduledChatsPage? _scheduledChatsPage;
    private BridgeConnectionsPage? _bridgeConnectionsPage;
    private BmdPage? _bmdPage;
    private NetworkDrivesPage? _networkDrivesPage;
    private OllamaManagementPage? _ollamaManagementPage;
    private ComputerUsePage? _computerUsePage;
    private AgendaPage? _agendaPage;
    private MailPage? _mailPage;
    private CalendarPage? _calendarPage;
    private ContactsPage? _contactsPage;
    private SkillsManagerPage? _skillsManagerPage;
    private RoutinesPage? _routinesPage;
    private TwinInspectorPage? _twinInspectorPage;
    private KnowledgeTwinPage? _knowledgeTwinPage;
    private CodeGraphPage? _codeGraphPage;
    private PagesPage? _pagesPage;
    private object? _settingsPage;
    private GraphPage? _graphPage;
    private SparqlPage? _sparqlPage;
    private MailSignaturesPage? _mailSigPage;

    /// <summary>
    /// SwitchTab does nothing while this is null.
    /// </summary>
    private ProjectsViewModel? _projectsVm;
    private CommandCenterViewModel? _commandCenterVm;
    private string? _mcpEditingServerName;
    private int _speedReadingIndex;
    /// <summary>
    /// A System.Threading.Timer calls back on a thread-pool thread, so its work on UI state has to
    /// go through _dispatcher.
    /// </summary>
    private System.Threading.Timer? _speedReadingTimer;
    private bool _previousSidebarCollapsed;

    /// <summary>
    /// Each [ObservableProperty] field generates a public property, such as IsUpdateAvailable or
    /// UpdateDownloadProgress, that raises change notification.
    /// </summary>
    [ObservableProperty] private bool _isMobile;
    [ObservableProperty] private bool _isMcpAddLocalDialogOpen;
    [ObservableProperty] private bool _mcpCatalogLoaded;
    [ObservableProperty] private bool _isUpdateAvailable;
    [ObservableProperty] private bool _isUpdateDownloading;
    [ObservableProperty] private int _updateDownloadProgress;

    /// <summary>The agent tools shown as toggles; filled by the agent's tool registry once it exists.</summary>
    private static IEnumerable<(string Name, string Description, bool RequiresApproval)> SyneniaAgentToolCatalog { get; } =
        Array.Empty<(string, string, bool)>();

    /// <summary>
    /// The awaited steps run one after another, and the first one that throws skips the rest: if
    /// TestConnectionAsync fails, the CLI websocket, capability detection and update check do not
    /// run.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            // RunOnUI runs the action at once when already on the UI thread; from another thread
            // it is posted and runs later, so any exception it throws falls outside this try.
            _dispatcher.RunOnUI(InitializeUpdateService);
            InitializeBrowserAuth();
            _dispatcher.RunOnUI(InitializeAccountManager);
            await TestConnectionAsync();
            await ConnectCliSessionWebSocketAsync();
            await DetectCliCapabilitiesAsync();
            await CheckForUpdatesDelayedAsync();
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a start-up failure does not fault the returned
            // task.
            _logger.Error(ex, "Main window initialization failed");
        }
    }

    private void RegisterNavigationCommands()
    {
        // One palette entry per navigation item, with an Id of "nav." plus the page name; running
        // an entry only sets SelectedNavigationItem.
        var items = NavigationItems.Select(item => new CommandPaletteItem
        {
            Id = "nav." + item.Page,
            Label = item.Label,
            Category = L.GetString("Cmd_Cat_Navigation"),
            Icon = item.IconGlyph,
            Execute = () => SelectedNavigationItem = item,
        }).ToList();
        // Pages that no navigation item lists are reached through the palette only.
        foreach (var (page, label, icon, create) in new (NavigationPage, string, string, Func<object>)[]
        {
            (NavigationPage.ScheduledChats, L.GetString("Nav_ScheduledChats"), "CalendarClock", () => _scheduledChatsPage ??= CreateScheduledChatsPage()),
            (NavigationPage.BridgeConnections, L.GetString("Nav_DatabaseBridge"), "DatabaseArrowRight", () => _bridgeConnectionsPage ??= CreateBridgeConnectionsPage()),
            (NavigationPage.BMD, "BMD", "DatabaseExport", () => _bmdPage ??= CreateBmdPage()),
            (NavigationPage.NetworkDrives, L.GetString("NetDrive_Title"), "FolderNetworkOutline", () => _networkDrivesPage ??= CreateNetworkDrivesPage()),
            (NavigationPage.OllamaManagement, L.GetString("Nav_LocalAI"), "Robot", () => _ollamaManagementPage ??= CreateOllamaManagementPage()),
            (NavigationPage.ComputerUse, "Computer Use", "MonitorDashboard", () => _computerUsePage ??= CreateComputerUsePage()),
        })
            items.Add(new CommandPaletteItem { Id = "nav." + page, Label = label, Category = L.GetString("Cmd_Cat_Navigation"), Icon = icon,
                Execute = () => { CurrentPageView = create(); IsChatTabActive = false; } });
        // Processes has no page field: the lambda captures this local, so the page and its view
        // model from the service provider are made on first use and reused by later runs of this
        // entry.
        ProcessesPage? processesPage = null;
        items.Add(new CommandPaletteItem { Id = "nav.Processes", Label = L.GetString("Nav_Processes"), Category = L.GetString("Cmd_Cat_Navigation"), Icon = "RecordRec",
            Execute = () => { CurrentPageView = processesPage ??= new ProcessesPage { DataContext = (ProcessesViewModel)_serviceProvider.GetService(typeof(ProcessesViewModel))! }; IsChatTabActive = false; } });
        items.Add(new CommandPaletteItem { Id = "view.sidebar", Label = L.GetString("Cmd_ToggleSidebar"), Keywords = L.GetString("Cmd_ToggleSidebar_Kw"),
            Category = L.GetString("Cmd_Cat_View"), Icon = "DockLeft", Execute = () => _sidebar.IsSidebarCollapsed = !_sidebar.IsSidebarCollapsed });
        items.Add(new CommandPaletteItem { Id = "view.writing", Label = L.GetString("Cmd_WritingMode"), Keywords = L.GetString("Cmd_WritingMode_Kw"),
            Category = L.GetString("Cmd_Cat_View"), Icon = "FountainPenTip", Shortcut = $"{Mod}{Shift}F", Execute = () => ToggleWritingModeCommand.Execute(null) });
        items.Add(new CommandPaletteItem { Id = "view.speedreading", Label = L.GetString("Cmd_SpeedReading"), Keywords = L.GetString("Cmd_SpeedReading_Kw"),
            Category = L.GetString("Cmd_Cat_View"), Icon = "EyeOutline", Execute = () => StartSpeedReadingCommand.Execute(null) });
        items.Add(new CommandPaletteItem { Id = "system.onboarding", Label = L.GetString("Cmd_OpenOnboarding"), Keywords = L.GetString("Cmd_OpenOnboarding_Kw"),
            Category = L.GetString("Cmd_Cat_System"), Icon = "SchoolOutline", Execute = () => OpenOnboardingCommand.Execute(null) });
        // SelectedThemeIndex follows the ThemeMode order, and the target comes from the theme
        // shown, not the stored mode: in System mode with a dark OS, IsDark is true, so the entry
        // picks Light (0).
        items.Add(new CommandPaletteItem { Id = "view.theme", Label = L.GetString("Settings_Theme"), Keywords = "theme dark light dunkel hell",
            Category = L.GetString("Cmd_Cat_View"), Icon = "ThemeLightDark", Execute = () => SelectedThemeIndex = _themeService.IsDark ? (int)ThemeMode.Light : (int)ThemeMode.Dark });
        items.Add(new CommandPaletteItem { Id = "system.update", Label = L.GetString("Update_CheckNow"), Category = L.GetString("Cmd_Cat_System"),
            Icon = "Update", Execute = () => CheckForUpdatesCommand.Execute(null) });
        items.Add(new CommandPaletteItem { Id = "system.about", Label = L.GetString("About_Title"), Category = L.GetString("Cmd_Cat_System"),
            Icon = "InformationOutline", Execute = () => ShowAboutCommand.Execute(null) });
        items.Add(new CommandPaletteItem { Id = "system.exit", Label = L.GetString("Common_Exit"), Category = L.GetString("Cmd_Cat_System"),
            Icon = "ExitToApp", Execute = () => ExitApplicationCommand.Execute(null) });
        // All entries are registered together under the Navigation group.
        _commandPalette.RegisterCommands("Navigation", items);
    }

    [RelayCommand]
    private void SwitchTab(FileTab tab)
    {
        // Nothing happens before the projects view model exists or when the tab is null.
        if (_projectsVm == null || tab == null) return;
        // The file is opened through the projects view model before the projects page is shown and
        // the tab list is refreshed.
        _projectsVm.OpenFileByPathCommand.Execute(tab.FilePath);
        CurrentPageView = _projectsPage;
        IsChatTabActive = false;
        NotifyTabsChanged();
    }
}
