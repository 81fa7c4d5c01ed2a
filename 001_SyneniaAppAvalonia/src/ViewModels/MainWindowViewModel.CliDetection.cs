using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Core.ViewModels;
using Synenia.App.Core.Services;
using Synenia.App.Core.Messages;

namespace Synenia.App.Avalonia.ViewModels;

#region MainWindowViewModel class
/// <summary>
/// ViewModel for the main application window.
/// Provides navigation and shared state for all views.
/// </summary>
public partial class MainWindowViewModel : ObservableObject, IDisposable, IRecipient<SidebarFileSelectedMessage>
{
    #region CLI Chat State

    /// <summary>Whether the Cline CLI is detected.</summary>
    [ObservableProperty]
    private bool _isClineDetected;

    /// <summary>Whether the Continue CLI is detected.</summary>
    [ObservableProperty]
    private bool _isContinueDetected;

    /// <summary>Whether the Cursor Agent CLI is detected.</summary>
    [ObservableProperty]
    private bool _isCursorAgentDetected;

    /// <summary>Whether the OpenAI Codex CLI is detected.</summary>
    [ObservableProperty]
    private bool _isCodexCliDetected;

    /// <summary>Whether the OpenClaw Desktop App is detected (locally).</summary>
    [ObservableProperty]
    private bool _isOpenClawDetected;

#if MAINWINDOWVIEWMODEL_REPEAT
    /// <summary>OpenAI API key for OpenAI CLI (empty if not set).</summary>
    [ObservableProperty]
    private string _cliOpenAiApiKey;

    /// <summary>Startup folder for CLI chat (empty = none).</summary>
    [ObservableProperty]
    private string _cliDefaultWorkingDirectory;

    /// <summary>Max conversation turns when using --resume (string to avoid validation on type). Increase if CLI reports limit reached.</summary>
    [ObservableProperty]
    private string _cliMaxTurns;

    /// <summary>Status text under the CLI image selector (version/not found or checking).</summary>
    [ObservableProperty]
    private string _cliStatusText;

    /// <summary>
    /// If true, pass --dangerously-skip-permissions to Claude Code (allows running tools without prompts).
    /// </summary>
    [ObservableProperty]
    private bool _cliSkipPermissions;

    /// <summary>
    /// Whether Claude Code CLI is enabled for use in chat.
    /// </summary>
    [ObservableProperty]
    private bool _claudeCodeEnabled;

    /// <summary>
    /// Whether Gemini CLI is enabled for use in chat.
    /// </summary>
    [ObservableProperty]
    private bool _geminiCliEnabled;

    /// <summary>
    /// Whether OpenCode CLI is enabled for use in chat.
    /// </summary>
    [ObservableProperty]
    private bool _openCodeEnabled;

    /// <summary>
    /// Whether Aider CLI is enabled for use in chat.
    /// </summary>
    [ObservableProperty]
    private bool _aiderEnabled;

    /// <summary>
    /// Whether Cline CLI is enabled for use in chat.
    /// </summary>
    [ObservableProperty]
    private bool _clineEnabled;

    /// <summary>
    /// Whether Continue CLI is enabled for use in chat.
    /// </summary>
    [ObservableProperty]
    private bool _continueEnabled;

    /// <summary>
    /// Whether Cursor Agent CLI is enabled for use in chat.
    /// </summary>
    [ObservableProperty]
    private bool _cursorAgentEnabled;

    /// <summary>
    /// Whether the OpenAI Codex CLI is enabled for use in chat. [ObservableProperty] generates a
    /// public CodexCliEnabled property that raises change notifications, so bindings and handlers
    /// should use that property rather than this field, because writing the field directly notifies
    /// no one. This flag is kept separately from IsCodexCliDetected, and nothing here ties the two
    /// together, so it can be true while the CLI is not detected.
    /// </summary>
    [ObservableProperty]
    private bool _codexCliEnabled;

    /// <summary>
    /// Whether the OpenClaw Desktop App is enabled for use (isActiveService).
    /// </summary>
    [ObservableProperty]
    private bool _openClawEnabled;

    /// <summary>
    /// Whether shell command execution is enabled for Synenia Agent.
    /// </summary>
    [ObservableProperty]
    private bool _shellExecutionEnabled;

    /// <summary>
    /// Whether Synenia Agent is enabled.
    /// </summary>
    [ObservableProperty]
    private bool _syneniaAgentEnabled;

    /// <summary>
    /// Whether to write an audit log of Synenia Agent tool calls to disk.
    /// </summary>
    [ObservableProperty]
    private bool _syneniaAgentAuditLog;

    /// <summary>
    /// Whether to persist Synenia Agent conversations to disk across app restarts.
    /// </summary>
    [ObservableProperty]
    private bool _syneniaAgentSessionPersistence;

    /// <summary>
    /// Maximum number of tool-call loops per Synenia Agent run.
    /// </summary>
    [ObservableProperty]
    private int _syneniaAgentMaxSteps;

    /// <summary>
    /// Per-tool enable/disable toggles shown in Settings.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<AgentToolToggle> _syneniaAgentToolToggles = new();

    /// <summary>
    /// When true, Synenia is registered to start with Windows.
    /// </summary>
    [ObservableProperty]
    private bool _autoStartWithWindows;

    /// <summary>
    /// When true, closing the window hides it to the system tray instead of exiting.
    /// </summary>
    [ObservableProperty]
    private bool _minimizeToTrayOnClose;

    /// <summary>
    /// Global keyboard shortcut to bring Synenia to the foreground from any screen.
    /// Empty = disabled.
    /// </summary>
    [ObservableProperty]
    private string _globalHotkey;

    /// <summary>
    /// Determines how the Synenia browser tools attach to the native browser profile.
    /// One of: Default, Dedicated, Attach.
    /// </summary>
    [ObservableProperty]
    private string _browserProfileMode;

    /// <summary>
    /// True when the browser profile mode is Dedicated.
    /// </summary>
    [ObservableProperty]
    private bool _browserProfileModeDedicated;

    /// <summary>
    /// True when the browser profile mode is Attach.
    /// </summary>
    [ObservableProperty]
    private bool _browserProfileModeAttach;

    /// <summary>
    /// True when the browser profile mode is Default.
    /// </summary>
    [ObservableProperty]
    private bool _browserProfileModeDefault;

    /// <summary>
    /// The dedicated profile path used by the browser tools when mode is Dedicated.
    /// </summary>
    [ObservableProperty]
    private string _browserDedicatedProfilePath;

#endif
    #endregion
}
#endregion
