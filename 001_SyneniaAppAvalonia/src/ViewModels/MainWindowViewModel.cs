using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Avalonia.Services;
using Synenia.App.Core.Models;
using Synenia.App.Core.Models.Mcp;
using Synenia.App.Core.Services;
using Avalonia.Controls.ApplicationLifetimes;
using Synenia.App.Core.ViewModels;
using Markdig;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Messages;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Velopack;
using Newtonsoft.Json.Linq;

namespace Synenia.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable,
    IRecipient<SidebarFileSelectedMessage>
{
    // Services
    private readonly ILogger _logger = Log.ForContext<MainWindowViewModel>();

    /// <summary>
    /// The settings panels below resolve on first access and then reuse the cached instance, so a
    /// window that never opens a panel never builds its service.
    /// </summary>
    public Synenia.App.Core.Services.Knowledge.KnowledgeSettings KnowledgeSettings =>
        _knowledgeSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.Services.Knowledge.KnowledgeSettings>();

    public Synenia.App.Avalonia.ViewModels.Vault.VaultIndicatorViewModel VaultIndicator =>
        _vaultIndicator ??= new Synenia.App.Avalonia.ViewModels.Vault.VaultIndicatorViewModel(
            _serviceProvider.GetRequiredService<Synenia.App.Core.Services.Vault.VaultLifecycleService>());

    /// <summary>
    /// Unlike its neighbours this property is not cached, so each read asks the container again;
    /// whether that returns the same instance depends on how the type is registered.
    /// </summary>
    public Synenia.App.Avalonia.ViewModels.Vault.VaultLicenseSettingsViewModel VaultLicenseSettings =>
        _serviceProvider.GetRequiredService<Synenia.App.Avalonia.ViewModels.Vault.VaultLicenseSettingsViewModel>();
    public Synenia.App.Core.ViewModels.LlmSettingsViewModel LlmSettings =>
        _llmSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.LlmSettingsViewModel>();
    public Synenia.App.Core.Services.Llm.ImageSettings ImageSettings =>
        _imageSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.Services.Llm.ImageSettings>();
    public Synenia.App.Core.Services.Llm.AiEditorActionsService AiEditorActions =>
        _aiEditorActions ??= _serviceProvider.GetRequiredService<Synenia.App.Core.Services.Llm.AiEditorActionsService>();
    public Synenia.App.Core.ViewModels.SkillSchedulerViewModel SkillScheduler =>
        _skillScheduler ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.SkillSchedulerViewModel>();
    public Synenia.App.Core.ViewModels.RagStatusViewModel RagStatus =>
        _ragStatus ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.RagStatusViewModel>();
    public Synenia.App.Core.ViewModels.OllamaSettingsViewModel OllamaSettings =>
        _ollamaSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.OllamaSettingsViewModel>();
    public Synenia.App.Core.ViewModels.DatabaseBridgeSettingsViewModel DatabaseBridgeSettings =>
        _dbBridgeSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.DatabaseBridgeSettingsViewModel>();
    public Synenia.App.Core.ViewModels.McpClientSettingsViewModel McpClientSettings =>
        _mcpClientSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.McpClientSettingsViewModel>();

    public Synenia.App.Core.ViewModels.McpCatalogViewModel McpCatalog =>
        _mcpCatalog ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.McpCatalogViewModel>();
    public Synenia.App.Core.ViewModels.AgentBridgeViewModel AgentBridge =>
        _agentBridge ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.AgentBridgeViewModel>();
    public Synenia.App.Core.ViewModels.RestApiSettingsViewModel RestApiSettings =>
        _restApiSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.RestApiSettingsViewModel>();

    public Synenia.App.Core.ViewModels.EmailRagSettingsViewModel EmailRag =>
        _emailRag ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.EmailRagSettingsViewModel>();

    public Synenia.App.Core.ViewModels.SkillsSettingsViewModel SkillsSettings =>
        _skillsSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.SkillsSettingsViewModel>();
    public Synenia.App.Core.ViewModels.SandboxSettingsViewModel SandboxSettings =>
        _sandboxSettings ??= _serviceProvider.GetRequiredService<Synenia.App.Core.ViewModels.SandboxSettingsViewModel>();

    /// <summary>
    /// Created directly rather than resolved from the container, so this instance is private to the
    /// window's view model.
    /// </summary>
    private readonly Synenia.App.Core.Services.McpInstallService _mcpInstallService = new();

    [ObservableProperty]
    private ObservableCollection<NavigationItem> _navigationItems = new();

    [ObservableProperty]
    private bool _isChatTabActive = true;

    /// <summary>
    /// True only when the chat tab is inactive and the projects page is both created and currently
    /// shown; null checks guard the time before that page exists.
    /// </summary>
    public bool IsEditorActive => !IsChatTabActive && CurrentPageView == _projectsPage && _projectsPage != null;

    /// <summary>
    /// Transport index 0 means stdio, so the transport picker must list stdio first.
    /// </summary>
    public bool McpNewServerIsStdio => McpNewServerTransportIndex == 0;

    public string DisplayUserName => L.GetString("Login_ModeLocal");
    public string DisplayUserStatus => L.GetString("Login_ModeLocalSub");

    [ObservableProperty]
    private string _recordingStatusText = "";

    [ObservableProperty]
    private string _connectionStatus = "";


    [ObservableProperty]
    private string _browserLoginStatus = "";

    [ObservableProperty]
    private ObservableCollection<object> _accountProfiles = new();

    [ObservableProperty]
    private string _microsoftLoginStatus = "";

    public MainWindowViewModel(
        ConfigurationService config,
        AvaloniaThemeService themeService,
        AvaloniaLocalizationService localizationService,
        IDispatcherService dispatcher,
        IMessageDialogService dialogs,
        IFileDialogService fileDialogs,
        IServiceProvider serviceProvider,
        CliProcessService cliProcessService,
        McpServerService mcpServerService,
        McpClientService mcpClientService,
        UpdateService updateService,
        CommandPaletteService commandPalette,
        SidebarViewModel sidebar)
    {
        _config = config;
        _themeService = themeService;
        _localizationService = localizationService;
        _dispatcher = dispatcher;
        _dialogs = dialogs;
        _fileDialogs = fileDialogs;
        _serviceProvider = serviceProvider;
        _cliProcessService = cliProcessService;
        _mcpServerService = mcpServerService;
        _mcpClientService = mcpClientService;
        _updateService = updateService;
        _commandPalette = commandPalette;
        _sidebar = sidebar;

        // Register as message recipient (e.g. for SidebarFileSelectedMessage).
        WeakReferenceMessenger.Default.RegisterAll(this);

        // Detect mobile at construction so the navigation is built for the
        // right platform from the very first render.
        IsMobile = global::Avalonia.Application.Current?.ApplicationLifetime
                     is ISingleViewApplicationLifetime;

        // Initialize CLI settings from config
        CliAnthropicApiKey = _config.AnthropicApiKey ?? "";
        CliGeminiApiKey = _config.GeminiApiKey ?? "";
        CliClaudeCodePath = _config.ClaudeCodePath ?? "";
        CliGeminiCliPath = _config.GeminiCliPath ?? "";
        CliOpenCodePath = _config.OpenCodePath ?? "";
        CliAiderPath = _config.AiderPath ?? "";
        CliClinePath = _config.ClinePath ?? "";
        CliContinuePath = _config.ContinuePath ?? "";
        CliCursorAgentPath = _config.CursorAgentPath ?? "";
        CliCodexCliPath = _config.CodexCliPath ?? "";
        CliOpenClawPath = _config.OpenClawPath ?? "";
        CliOpenAiApiKey = _config.OpenAiCliApiKey ?? "";
        // Runs after all tool paths are copied from configuration, so detection sees the
        // configured paths rather than the empty field defaults.
        RefreshCliDetection();
        CliDefaultWorkingDirectory = _config.DefaultWorkingDirectory ?? "";
        // Stored as text for a text box binding; an invalid entry has to be handled wherever the
        // value is parsed back.
        CliMaxTurns = _config.CliMaxTurns.ToString();
        CliSkipPermissions = _config.CliSkipPermissions;
        ClaudeCodeEnabled = _config.ClaudeCodeEnabled;
        GeminiCliEnabled = _config.GeminiCliEnabled;
        OpenCodeEnabled = _config.OpenCodeEnabled;
        AiderEnabled = _config.AiderEnabled;
        ClineEnabled = _config.ClineEnabled;
        ContinueEnabled = _config.ContinueEnabled;
        CursorAgentEnabled = _config.CursorAgentEnabled;
        CodexCliEnabled = _config.CodexCliEnabled;
        OpenClawEnabled = _config.OpenClawEnabled;
        ShellExecutionEnabled = _config.ShellExecutionEnabled;

        // Initialize Synenia Agent settings from config
        SyneniaAgentEnabled = _config.SyneniaAgentEnabled;
        SyneniaAgentAuditLog = _config.AgentAuditLogEnabled;
        SyneniaAgentSessionPersistence = _config.AgentSessionPersistenceEnabled;
        SyneniaAgentMaxSteps = _config.AgentMaxSteps;
        // Runs after the agent flags are loaded, so the tool toggles are built against the
        // configured agent state.
        InitializeSyneniaAgentTools();

        // bool.Parse throws FormatException on any stored value other than "true" or "false"
        // (case-insensitive), so a hand-edited setting such as "yes" or "1" fails construction; a
        // missing key falls back to the literal default.
        _autoStartWithWindows = bool.Parse(_config.GetSetting("UI:AutoStartWithWindows") ?? "false");
        _minimizeToTrayOnClose = bool.Parse(_config.GetSetting("UI:MinimizeToTrayOnClose") ?? "true");
        GlobalHotkey = _config.GetSetting("UI:GlobalHotkey") ?? "Ctrl+Alt+K";

        // Initialize browser profile settings from config
        BrowserProfileMode = _config.BrowserProfileMode;
        // The three flags are derived once here from the mode string; any mode other than these
        // three values leaves all of them false.
        BrowserProfileModeDedicated = BrowserProfileMode == "dedicated";
        BrowserProfileModeAttach = BrowserProfileMode == "attach";
        BrowserProfileModeDefault = BrowserProfileMode == "default";
        BrowserDedicatedProfilePath = _config.DedicatedBrowserProfilePath;
        // Port is kept as text for binding, like the MCP server port below; the field default
        // "9222" is overwritten here by the configured value.
        BrowserDebugPortText = _config.BrowserDebugPort.ToString();
        BrowserAllowAutonomousStart = _config.BrowserAllowAutonomousStart;
        McpServerEnabled = _config.McpServerEnabled;
        McpServerPort = _config.McpServerPort.ToString();
        McpClientEnabled = _config.McpClientEnabled;
        // A stored false is no change and runs no handler, so the saved servers are listed here.
        if (!McpClientEnabled) UpdateMcpClientStatus();

        // Computer Use settings
        InitComputerUseSettings();

        BetaFeaturesEnabled = _config.BetaFeaturesEnabled;

        _logger?.Warning("Browser/MSAL auth removed — running local-only");

        // Initialize theme and language indices before navigation.
        _selectedThemeIndex = (int)_themeService.CurrentMode;
        // The theme family always starts at the first entry here, whatever was chosen before.
        _selectedThemeFamilyIndex = 0;
        // Index 0 is the fallback for any language code other than "en", "it" or "es", so the
        // language picker order must keep those three at positions 1 to 3.
        _selectedLanguageIndex = _localizationService.CurrentLanguage switch { "en" => 1, "it" => 2, "es" => 3, _ => 0 };

        RecordingStatusText = L.GetString("Main_NotRecording");
        ConnectionStatus = L.GetString("Main_Disconnected");
        StatusMessage = L.GetString("Common_Ready");

        // Initialize RAG status tile
        _ = RagStatus;

        // Desktop and mobile get different navigation items.
        InitializeNavigation();

        // Initialize asynchronously
        Task.Run(() => InitializeAsync());
    }
    public void ShowDefaultChatSurface()
    {
        // Mobile keeps its own first page instead of opening the chat surface.
        if (IsMobile)
            return;

        ShowAiChat();
    }

    /// <summary>
    /// This build runs local-only, so these mode flags are constant; bindings that depend on them
    /// never change at runtime.
    /// </summary>
    public bool IsLocalMode => true;
    public bool IsCloudMode => false;

    public string CurrentModeLabel => L.GetString("Login_ModeLocal") + " (" + L.GetString("Login_ModeLocalSub") + ")";
    public string CurrentModeIcon => "NotebookEditOutline";

    public void RebuildNavigation() => InitializeNavigation();
    /// <summary>
    /// Left empty so existing callers of the login flow still compile and do nothing.
    /// </summary>
    public void OnLoginCompleted() { }

    private void InitializeNavigation()
    {
        var currentPage = SelectedNavigationItem?.Page;
        var items = new List<NavigationItem>();

        if (IsMobile)
        {
            items.Add(new NavigationItem { Label = L.GetString("Nav_Projects"), IconGlyph = "FolderOpenOutline", Page = NavigationPage.Projects });
            items.Add(new NavigationItem { Label = L.GetString("Nav_CommandCenter"), IconGlyph = "ChatProcessingOutline", Page = NavigationPage.CommandCenter });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Pages"), IconGlyph = "FileDocumentMultipleOutline", Page = NavigationPage.Pages });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Skills"), IconGlyph = "PuzzleOutline", Page = NavigationPage.Skills });
            items.Add(new NavigationItem { Label = L.GetString("Nav_KnowledgeTwin"), IconGlyph = "HeadHeartOutline", Page = NavigationPage.KnowledgeTwin });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Settings"), IconGlyph = "CogOutline", Page = NavigationPage.Settings });
        }
        else
        {
            // On desktop, IsBeta marks items that the view may treat differently from stable ones;
            // the mobile list sets no beta flags.
            items.Add(new NavigationItem { Label = L.GetString("Nav_Projects"), IconGlyph = "FolderOpenOutline", Page = NavigationPage.Projects, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Graph"), IconGlyph = "GraphOutline", Page = NavigationPage.Graph });
            items.Add(new NavigationItem { Label = L.GetString("Nav_CodeGraph"), IconGlyph = "CodeTagsCheck", Page = NavigationPage.CodeGraph });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Sparql"), IconGlyph = "DatabaseSearch", Page = NavigationPage.Sparql });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Agenda"), IconGlyph = "CalendarCheckOutline", Page = NavigationPage.Agenda, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Mail"), IconGlyph = "EmailOutline", Page = NavigationPage.Mail, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("MailSig_Title"), IconGlyph = "SignatureFreehand", Page = NavigationPage.MailSignatures });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Calendar"), IconGlyph = "CalendarOutline", Page = NavigationPage.Calendar, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Contacts"), IconGlyph = "AccountMultipleOutline", Page = NavigationPage.Contacts, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Skills"), IconGlyph = "PuzzleOutline", Page = NavigationPage.Skills });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Routines"), IconGlyph = "RobotOutline", Page = NavigationPage.Routines, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_TwinInspector"), IconGlyph = "MoleculeCo2", Page = NavigationPage.TwinInspector, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_KnowledgeTwin"), IconGlyph = "HeadHeartOutline", Page = NavigationPage.KnowledgeTwin, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Pages"), IconGlyph = "FileDocumentMultipleOutline", Page = NavigationPage.Pages, IsBeta = true });
            items.Add(new NavigationItem { Label = L.GetString("Nav_Settings"), IconGlyph = "CogOutline", Page = NavigationPage.Settings });
        }

        NavigationItems = new ObservableCollection<NavigationItem>(items);
        // Keeps the user on the same page across a rebuild when that page still exists for the
        // current platform; otherwise it falls back to the first item. First() throws if the list
        // is empty, so both branches must add at least one item.
        SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.Page == currentPage) ?? NavigationItems.First();
        // Runs after every rebuild so the registered navigation commands match the item list just
        // built.
        RegisterNavigationCommands();
    }

    /// <summary>
    /// Each call builds a new page with a view model from the container, so the page's lifetime
    /// follows whatever scope that view model is registered with.
    /// </summary>
    private Synenia.App.Avalonia.Views.Pages.PagesPage CreatePagesPage() =>
        new Synenia.App.Avalonia.Views.Pages.PagesPage
        {
            DataContext = _serviceProvider.GetRequiredService<PagesPageViewModel>()
        };

#if MAINWINDOWVIEWMODEL_REPEAT
    [ObservableProperty] private string _cliAnthropicApiKey = "";
    [ObservableProperty] private string _cliGeminiApiKey = "";
    [ObservableProperty] private string _cliClaudeCodePath = "";
    [ObservableProperty] private string _cliGeminiCliPath = "";
    [ObservableProperty] private string _cliOpenCodePath = "";
    [ObservableProperty] private string _cliAiderPath = "";
    [ObservableProperty] private string _cliClinePath = "";
    [ObservableProperty] private string _cliContinuePath = "";
    [ObservableProperty] private string _cliCursorAgentPath = "";
    [ObservableProperty] private string _cliCodexCliPath = "";
    [ObservableProperty] private string _cliOpenClawPath = "";
    [ObservableProperty] private string _cliOpenAiApiKey = "";
    [ObservableProperty] private string _cliDefaultWorkingDirectory = "";
    /// <summary>
    /// The field defaults here only apply before the constructor assigns configured values; most of
    /// them are overwritten during construction.
    /// </summary>
    [ObservableProperty] private string _cliMaxTurns = "25";
#endif
    [ObservableProperty] private string _cliStatusText = "";

    // Synenia Agent properties
#if MAINWINDOWVIEWMODEL_REPEAT
    [ObservableProperty] private bool _syneniaAgentEnabled = true;
    [ObservableProperty] private bool _syneniaAgentAuditLog = true;
    [ObservableProperty] private bool _syneniaAgentSessionPersistence = true;

    [ObservableProperty] private int _syneniaAgentMaxSteps = 12;
#endif
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<Synenia.App.Core.ViewModels.AgentToolToggle> _syneniaAgentToolToggles = new();

    // System tray / global hotkey
#if MAINWINDOWVIEWMODEL_REPEAT
    [ObservableProperty] private bool _minimizeToTrayOnClose = true;
    [ObservableProperty] private string _globalHotkey = "Ctrl+Alt+K";
#endif

    // Browser profile settings
    [ObservableProperty] private string _browserProfileMode = "dedicated";
    [ObservableProperty] private string _browserDedicatedProfilePath = "";
    [ObservableProperty] private string _browserProfileStatus = "";

    // MCP Server settings
    [ObservableProperty] private string _mcpServerStatus = "";

    // MCP Client
    [ObservableProperty] private string _mcpClientStatus = "";
    [ObservableProperty] private ObservableCollection<McpClientServerStatus> _mcpClientServers = new();

    // "Add local server" manual-configuration form.
    [ObservableProperty] private string _mcpAddLocalDialogTitle = "Add server";
    [ObservableProperty] private string _mcpNewServerName = "";
    [ObservableProperty] private string _mcpNewServerCommand = "";
    [ObservableProperty] private string _mcpNewServerArgs = "";
    [ObservableProperty] private string _mcpNewServerWorkDir = "";
    [ObservableProperty] private string _mcpNewServerEnv = "";
    [ObservableProperty] private string _mcpNewServerUrl = "";
    [ObservableProperty] private string _mcpAddLocalError = "";

    // MCP server catalog.
    [ObservableProperty] private string _mcpCatalogSearchQuery = "";
    [ObservableProperty] private ObservableCollection<McpCatalogServer> _mcpCatalogServers = new();
    [ObservableProperty] private ObservableCollection<McpCatalogCategory> _mcpCatalogCategories = new();

    // Updates
    [ObservableProperty] private string _updateVersion = "";
    [ObservableProperty] private string _updateStatusText = "";
    [ObservableProperty] private string _currentAppVersion = "dev";

    // Computer Use
    [ObservableProperty] private string _cuProviderId = "openai";
    [ObservableProperty] private string _cuModelId = "gpt-4o";
    [ObservableProperty] private string _cuApiKey = "";
#if MAINWINDOWVIEWMODEL_REPEAT
    [ObservableProperty] private string _cuCustomBaseUrl = "";
    [ObservableProperty] private string _cuCustomModelId = "";
#endif

    public ObservableCollection<ComputerUseProviderItem> CuProviderOptions { get; } = new();
    public ObservableCollection<ComputerUseModelItem> CuModelOptions { get; } = new();

#if MAINWINDOWVIEWMODEL_REPEAT
    [ObservableProperty]
    private string _speedReadingWord = "";

    [ObservableProperty]
    private int _speedReadingWpm = 350;
#endif

    /// <summary>
    /// Holds the split words for speed reading; it starts as an empty array rather than null, so
    /// code that reads it never needs a null check.
    /// </summary>
    private string[] _speedReadingWords = Array.Empty<string>();
}
