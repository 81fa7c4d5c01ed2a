using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels.Pages;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Messages;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>
/// Main window `ViewModel` managing navigation between sidebar items and the active page view.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Gets or sets the base URL of the custom Computer Use endpoint.
    /// </summary>
    [ObservableProperty]
    private string _cuCustomBaseUrl = "http://localhost:4000/v1";

    /// <summary>
    /// Gets or sets the model id of the custom Computer Use endpoint.
    /// </summary>
    [ObservableProperty]
    private string _cuCustomModelId = "openai/Qwen3.6-27B-UD-Q5_K_XL";

    /// <summary>
    /// Gets or sets whether beta features are enabled.
    /// </summary>
    [ObservableProperty]
    private bool _betaFeaturesEnabled;

    /// <summary>
    /// Gets or sets whether the About dialog overlay is open.
    /// </summary>
    [ObservableProperty]
    private bool _isAboutDialogOpen;

    /// <summary>
    /// Gets or sets whether Writing Mode (ideal writing-mode font) is active.
    /// </summary>
    [ObservableProperty]
    private bool _isWritingMode;

    // --- Speed Reading (RSVP) State -----------------------------------------

    /// <summary>
    /// Gets or sets whether Speed Reading mode is active (Focus Mode).
    /// </summary>
    [ObservableProperty]
    private bool _isSpeedReadingMode;

    /// <summary>
    /// Gets or sets the current RSVP word to display.
    /// </summary>
    [ObservableProperty]
    private string _speedReadingWord = string.Empty;

    /// <summary>
    /// Gets or sets the RSVP words per minute speed.
    /// </summary>
    [ObservableProperty]
    private int _speedReadingWpm = 250;

    /// <summary>
    /// Gets or sets whether RSVP is currently playing.
    /// </summary>
    [ObservableProperty]
    private bool _isSpeedReadingPlaying;

    /// <summary>
    /// Gets or sets the current RSVP word index.
    /// </summary>
    [ObservableProperty]
    private int _speedReadingProgress;

    /// <summary>
    /// Gets or sets the total RSVP words count.
    /// </summary>
    [ObservableProperty]
    private int _speedReadingTotal;

    /// <summary>
    /// Gets or sets the selected sidebar navigation item.
    /// </summary>
    [ObservableProperty]
    private NavigationItem? _selectedNavigationItem;

    partial void OnSelectedNavigationItemChanged(NavigationItem? value)
    {
        if (value is null)
        {
            return;
        }

        // Each page view is built on first visit and cached in its field, so returning to a page
        // reuses the same instance and keeps its state. Unlisted pages yield null, which clears
        // the content area.
        object? pageView = value.Page switch
        {
            NavigationPage.Projects => _projectsPage ??= CreateProjectsPage(),
            NavigationPage.TwinGraphs => _graphPage ??= new GraphPage(),
            NavigationPage.Code => _codeGraphPage ??= CreateCodeGraphPage(),
            NavigationPage.Sparql => _sparqlPage ??= new SparqlPage(),
            NavigationPage.MailSigs => _mailSigPage ??= CreateMailSignaturesPage(),
            NavigationPage.CommandCenter => _commandCenterPage ??= CreateCommandCenterPage(),
            NavigationPage.ScheduledChats => _scheduledChatsPage ??= CreateScheduledChatsPage(),
            NavigationPage.Bridges => _bridgeConnectionsPage ??= CreateBridgeConnectionsPage(),
            NavigationPage.BMD => _bmdPage ??= CreateBmdPage(),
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
            NavigationPage.SpeechToText => SelectSettingsCategory(NavigationPage.Settings, SettingsCategory.SpeechToText),
            NavigationPage.Pages => _pagesPage ??= CreatePagesPage(),
            NavigationPage.Settings => _settingsPage ??= new SettingsPage(),
            _ => null
        };

        // Set before the chat-tab flag below, so ShowTabBar is re-raised for the new page first
        // and again if the chat tab is then turned off.
        CurrentPageView = pageView;

        // Deactivate chat tab when switching to non-chat navigation pages (except Command Center)
        if (value.Page != NavigationPage.CommandCenter)
        {
            // Command Center is excluded so an open chat tab stays active while moving to it.
            IsChatTabActive = false;
        }
    }

    /// <summary>
    /// Gets or sets the current page view shown in the center content area.
    /// </summary>
    [ObservableProperty]
    private object? _currentPageView;

    /// <summary>
    /// IsEditorActive and ShowTabBar depend on the current page view, so bindings to them are
    /// refreshed here.
    /// </summary>
    partial void OnCurrentPageViewChanged(object? value)
    {
        OnPropertyChanged(nameof(IsEditorActive));
        OnPropertyChanged(nameof(ShowTabBar));
    }

    /// <summary>
    /// ShowTabBar also depends on the chat tab state, so it is re-raised whenever that flag
    /// changes.
    /// </summary>
    partial void OnIsChatTabActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowTabBar));
    }

    /// <summary>
    /// Gets or sets the selected theme index (0=Light, 1=Dark).
    /// </summary>
    [ObservableProperty]
    private int _selectedThemeIndex;

    /// <summary>
    /// The index is cast straight to ThemeMode, so the combo box order has to match the enum order.
    /// </summary>
    partial void OnSelectedThemeIndexChanged(int value)
    {
        _themeService.CurrentMode = (ThemeMode)value;
    }

    /// <summary>
    /// Gets or sets the selected theme family index (the Synenia family is always applied).
    /// </summary>
    [ObservableProperty]
    private int _selectedThemeFamilyIndex;

    /// <summary>
    /// The chosen index is ignored; the Synenia family is applied whatever is selected.
    /// </summary>
    partial void OnSelectedThemeFamilyIndexChanged(int value)
    {
        _themeService.CurrentFamily = ThemeFamily.Synenia;
    }

    /// <summary>
    /// Gets or sets the selected language index (0=DE, 1=EN, 2=IT, 3=ES).
    /// </summary>
    [ObservableProperty]
    private int _selectedLanguageIndex;

    /// <summary>
    /// Any index other than 1 to 3, including negative ones, falls back to German.
    /// </summary>
    partial void OnSelectedLanguageIndexChanged(int value)
    {
        var culture = value switch
        {
            1 => "en",
            2 => "it",
            3 => "es",
            _ => "de"
        };
        _localizationService.SetLanguage(culture);
        Onboarding.RefreshCliStatusCommand.Execute(null);
        // Navigation is rebuilt after the language switch so the sidebar labels come from the new
        // culture.
        InitializeNavigation();
    }

    /// <summary>
    /// Gets or sets user availability status.
    /// </summary>
    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// DisplayUserStatus depends on the status message, so its binding is refreshed here.
    /// </summary>
    partial void OnStatusMessageChanged(string? value)
    {
        OnPropertyChanged(nameof(DisplayUserStatus));
    }

    /// <summary>
    /// Gets or sets the Anthropic API key.
    /// </summary>
    [ObservableProperty]
    private string _cliAnthropicApiKey = string.Empty;

    partial void OnCliAnthropicApiKeyChanged(string value)
    {
        _config.AnthropicApiKey = value;
    }

    /// <summary>
    /// Gets or sets the Gemini API key.
    /// </summary>
    [ObservableProperty]
    private string _cliGeminiApiKey = string.Empty;

    partial void OnCliGeminiApiKeyChanged(string value)
    {
        _config.GeminiApiKey = value;
    }

    /// <summary>
    /// Gets or sets the Claude CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliClaudeCodePath = "claude";

    partial void OnCliClaudeCodePathChanged(string value)
    {
        // A blank path is stored as null rather than empty. Detection below still receives the raw
        // value together with the default command name.
        _config.ClaudeCodePath = string.IsNullOrWhiteSpace(value) ? null : value;
        // Auto-detect availability
        IsClaudeCodeDetected = CliAgentDetector.IsAvailable(value, "claude");
        RefreshCommandCenterAgents();
        // The status line shows the version the tool reports for the new path.
        _ = DetectCliCapabilitiesAsync();
    }

    /// <summary>
    /// Gets or sets the Gemini CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliGeminiCliPath = "gemini";

    partial void OnCliGeminiCliPathChanged(string value)
    {
        // Same pattern as the Claude path: blank becomes null in the configuration, and
        // availability is checked again on every edit.
        _config.GeminiCliPath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsGeminiCliDetected = CliAgentDetector.IsAvailable(value, "gemini");
        RefreshCommandCenterAgents();
        _ = DetectCliCapabilitiesAsync();
    }

    /// <summary>
    /// Gets or sets the OpenCode CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliOpenCodePath = "opencode";

    partial void OnCliOpenCodePathChanged(string value)
    {
        _config.OpenCodePath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsOpenCodeDetected = CliAgentDetector.IsAvailable(value, "opencode");
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets the Aider CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliAiderPath = "aider";

    partial void OnCliAiderPathChanged(string value)
    {
        _config.AiderPath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsAiderDetected = CliAgentDetector.IsAvailable(value, "aider");
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets the Cline CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliClinePath = "cline";

    partial void OnCliClinePathChanged(string value)
    {
        _config.ClinePath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsClineDetected = CliAgentDetector.IsAvailable(value, "cline");
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets the Continue CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliContinuePath = "continue";

    partial void OnCliContinuePathChanged(string value)
    {
        _config.ContinuePath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsContinueDetected = CliAgentDetector.IsAvailable(value, "continue");
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets the Cursor Agent CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliCursorAgentPath = "cursor-agent";

    partial void OnCliCursorAgentPathChanged(string value)
    {
        _config.CursorAgentPath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsCursorAgentDetected = CliAgentDetector.IsAvailable(value, "cursor-agent");
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets the Codex CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliCodexCliPath = "codex";

    partial void OnCliCodexCliPathChanged(string value)
    {
        _config.CodexCliPath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsCodexCliDetected = CliAgentDetector.IsAvailable(value, "codex");
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets the OpenClaw CLI path.
    /// </summary>
    [ObservableProperty]
    private string _cliOpenClawPath = "openclaw";

    partial void OnCliOpenClawPathChanged(string value)
    {
        _config.OpenClawPath = string.IsNullOrWhiteSpace(value) ? null : value;
        IsOpenClawDetected = CliAgentDetector.IsAvailable(value, "openclaw");
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets the OpenAI API key for Codex CLI.
    /// </summary>
    [ObservableProperty]
    private string _cliOpenAiApiKey = string.Empty;

    partial void OnCliOpenAiApiKeyChanged(string value)
    {
        // Unlike the Anthropic and Gemini keys, which are stored as typed, a blank OpenAI key is
        // stored as null.
        _config.OpenAiCliApiKey = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Gets or sets the default working directory for CLI agents.
    /// </summary>
    [ObservableProperty]
    private string _cliDefaultWorkingDirectory = string.Empty;

    partial void OnCliDefaultWorkingDirectoryChanged(string value)
    {
        // Stored through a generic key path, so an empty directory is written as an empty string,
        // not null.
        _config.UpdateSetting("CliAgents:DefaultWorkingDirectory", value);
    }

    /// <summary>
    /// Gets or sets the maximum number of agentic turns.
    /// </summary>
    [ObservableProperty]
    private string _cliMaxTurns = "10";

    /// <summary>
    /// The text is saved only when it parses as an int, so "abc" leaves the last stored value in
    /// place. Zero and negative numbers still pass this check.
    /// </summary>
    partial void OnCliMaxTurnsChanged(string value)
    {
        if (int.TryParse(value, out _))
        {
            _config.UpdateSetting("CliAgents:MaxTurns", value);
        }
    }

    /// <summary>
    /// Gets or sets whether to skip all permission prompts for CLI agents.
    /// </summary>
    [ObservableProperty]
    private bool _cliSkipPermissions;

    /// <summary>
    /// The flag is written both to the configuration and to the running process service, so it
    /// takes effect without a restart.
    /// </summary>
    partial void OnCliSkipPermissionsChanged(bool value)
    {
        _config.CliSkipPermissions = value;
        _cliProcessService.SkipAllPermissions = value;
    }

    /// <summary>
    /// Gets or sets whether Claude Code is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _claudeCodeEnabled;

    /// <summary>
    /// Each enable toggle refreshes the Command Center agent list so the change shows at once; the
    /// same holds for every agent below.
    /// </summary>
    partial void OnClaudeCodeEnabledChanged(bool value)
    {
        _config.ClaudeCodeEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether Gemini CLI is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _geminiCliEnabled;

    partial void OnGeminiCliEnabledChanged(bool value)
    {
        _config.GeminiCliEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether OpenCode is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _openCodeEnabled;

    partial void OnOpenCodeEnabledChanged(bool value)
    {
        _config.OpenCodeEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether Aider is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _aiderEnabled;

    partial void OnAiderEnabledChanged(bool value)
    {
        _config.AiderEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether Cline is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _clineEnabled;

    partial void OnClineEnabledChanged(bool value)
    {
        _config.ClineEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether Continue is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _continueEnabled;

    partial void OnContinueEnabledChanged(bool value)
    {
        _config.ContinueEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether Cursor Agent is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _cursorAgentEnabled;

    partial void OnCursorAgentEnabledChanged(bool value)
    {
        _config.CursorAgentEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether Codex CLI is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _codexCliEnabled;

    partial void OnCodexCliEnabledChanged(bool value)
    {
        _config.CodexCliEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether OpenClaw is enabled as a CLI agent option.
    /// </summary>
    [ObservableProperty]
    private bool _openClawEnabled;

    partial void OnOpenClawEnabledChanged(bool value)
    {
        _config.OpenClawEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>
    /// Gets or sets whether the Synenia agent may execute shell commands.
    /// </summary>
    [ObservableProperty]
    private bool _shellExecutionEnabled;

    partial void OnShellExecutionEnabledChanged(bool value)
    {
        _config.ShellExecutionEnabled = value;
    }

    /// <summary>
    /// Gets or sets whether the built-in Synenia AI agent is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _syneniaAgentEnabled;

    partial void OnSyneniaAgentEnabledChanged(bool value)
    {
        _config.SyneniaAgentEnabled = value;
        RefreshCommandCenterAgents();
    }

    /// <summary>When true, per-cycle trace runs are written to disk.</summary>
    [ObservableProperty]
    private bool _syneniaAgentAuditLog;

    partial void OnSyneniaAgentAuditLogChanged(bool value)
    {
        _config.AgentAuditLogEnabled = value;
    }

    /// <summary>When true, agent loop sessions are persisted.</summary>
    [ObservableProperty]
    private bool _syneniaAgentSessionPersistence = true;

    partial void OnSyneniaAgentSessionPersistenceChanged(bool value)
    {
        _config.AgentSessionPersistenceEnabled = value;
    }

    /// <summary>
    /// Gets or sets the maximum number of agent steps (values from 1 to 50 are stored).
    /// </summary>
    [ObservableProperty]
    private int _syneniaAgentMaxSteps;

    /// <summary>
    /// Values outside 1 to 50 are kept in the bound property but not saved. For example, 51 shows
    /// in the UI while the configuration keeps the last value in range.
    /// </summary>
    partial void OnSyneniaAgentMaxStepsChanged(int value)
    {
        if (value >= 1 && value <= 50)
        {
            _config.AgentMaxSteps = value;
        }
    }

    /// <summary>
    /// Gets or sets whether auto-start with Windows is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _autoStartWithWindows = true;

    /// <summary>
    /// The setting is saved before the OS registration is attempted, so a failure there is only
    /// logged and the saved value can differ from the real startup state.
    /// </summary>
    partial void OnAutoStartWithWindowsChanged(bool value)
    {
        // Booleans are stored as lowercase "true" or "false" text.
        _config.UpdateSetting("UI:AutoStartWithWindows", value.ToString().ToLowerInvariant());
        try
        {
            // GetService returns null when no startup service is registered, and the call is then
            // skipped.
            _serviceProvider.GetService<IStartupService>()?.SetAutoStart(value);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to update auto-start: {Value}", value);
        }
    }

    /// <summary>
    /// Gets or sets whether closing minimizes to tray.
    /// </summary>
    [ObservableProperty]
    private bool _minimizeToTrayOnClose;

    partial void OnMinimizeToTrayOnCloseChanged(bool value)
    {
        _config.UpdateSetting("UI:MinimizeToTrayOnClose", value.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Gets or sets the global hotkey configuration.
    /// </summary>
    [ObservableProperty]
    private string _globalHotkey = "CtrlShiftK";

    partial void OnGlobalHotkeyChanged(string value)
    {
        _config.UpdateSetting("UI:GlobalHotkey", value);
    }

    /// <summary>
    /// Gets or sets the browser profile mode radio state.
    /// </summary>
    [ObservableProperty]
    private bool _browserProfileModeDedicated = true;

    /// <summary>
    /// Gets or sets the browser profile mode radio state.
    /// </summary>
    [ObservableProperty]
    private bool _browserProfileModeAttach;

    /// <summary>
    /// Gets or sets the browser profile mode radio state.
    /// </summary>
    [ObservableProperty]
    private bool _browserProfileModeDefault;

    /// <summary>
    /// Gets or sets the browser debugging port.
    /// </summary>
    [ObservableProperty]
    private string _browserDebugPortText = "9222";

    /// <summary>
    /// The three radio properties behave as one choice: only the property that turns true writes
    /// the mode. The handlers for the ones turning false do nothing, so the mode is not saved
    /// twice.
    /// </summary>
    partial void OnBrowserProfileModeDedicatedChanged(bool value)
    {
        if (value) SetBrowserProfileMode("dedicated");
    }

    partial void OnBrowserProfileModeAttachChanged(bool value)
    {
        if (value) SetBrowserProfileMode("attach");
    }

    partial void OnBrowserProfileModeDefaultChanged(bool value)
    {
        if (value) SetBrowserProfileMode("default");
    }

    partial void OnBrowserDebugPortTextChanged(string value)
    {
        // Only ports 1 to 65535 are saved. For example, "70000" or "0" leaves the stored port
        // unchanged.
        if (int.TryParse(value, out int port) && port > 0 && port < 65536)
        {
            _config.UpdateSetting("Browser:DebugPort", port.ToString());
        }
    }

    /// <summary>
    /// Gets or sets whether the agent may start the browser profile on its own.
    /// </summary>
    [ObservableProperty]
    private bool _browserAllowAutonomousStart;

    /// <summary>
    /// The status text is updated along with the configuration so the user sees what the agent may
    /// now do. The change is logged at warning level so it stands out in the log.
    /// </summary>
    partial void OnBrowserAllowAutonomousStartChanged(bool value)
    {
        _config.BrowserAllowAutonomousStart = value;
        BrowserProfileStatus = value
            ? "Autonomous browser start enabled — the agent may close and restart Chrome without asking."
            : "Autonomous browser start disabled — Synenia will ask or abort on conflicts.";
        _logger.Warning("BrowserAllowAutonomousStart changed to {Value}", value);
    }

    /// <summary>
    /// Gets or sets whether the MCP server is enabled for external integrations.
    /// </summary>
    [ObservableProperty]
    private bool _mcpServerEnabled;

    /// <summary>
    /// The start is fire-and-forget, so the status update below runs before startup finishes and
    /// shows the state at this moment.
    /// </summary>
    partial void OnMcpServerEnabledChanged(bool value)
    {
        _config.McpServerEnabled = value;
        if (value) _ = StartMcpServerAsync();
        else _mcpServerService.Stop();
        UpdateMcpStatus();
    }

    /// <summary>
    /// Gets or sets the MCP server port.
    /// </summary>
    [ObservableProperty]
    private string _mcpServerPort = "6803";

    partial void OnMcpServerPortChanged(string value)
    {
        // Uses the same 1 to 65535 check as the browser port. The new port is only stored here; a
        // running server is not restarted by this handler.
        if (int.TryParse(value, out int port) && port > 0 && port < 65536)
        {
            _config.McpServerPort = port;
        }
    }

    /// <summary>
    /// Gets or sets whether the MCP client is enabled for connecting to external MCP servers.
    /// </summary>
    [ObservableProperty]
    private bool _mcpClientEnabled;

    /// <summary>
    /// Like the server toggle, the connect call and the disconnect call are not awaited, so the
    /// status update below may run before they complete.
    /// </summary>
    partial void OnMcpClientEnabledChanged(bool value)
    {
        _config.McpClientEnabled = value;
        if (value) _ = StartMcpClientAsync();
        else _mcpClientService.DisconnectAllAsync();
        UpdateMcpClientStatus();
    }

    /// <summary>
    /// Gets or sets the transport selected in the New MCP Server form.
    /// </summary>
    [ObservableProperty]
    private int _mcpNewServerTransportIndex; // 0=HTTP, 1=Stdio

    /// <summary>
    /// McpNewServerIsStdio is derived from this index (1 means Stdio), so its binding is refreshed
    /// whenever the index changes.
    /// </summary>
    partial void OnMcpNewServerTransportIndexChanged(int value)
    {
        OnPropertyChanged(nameof(McpNewServerIsStdio));
    }
}
