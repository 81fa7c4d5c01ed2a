using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Core.Messages;

namespace Synenia.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IRecipient<SidebarFileSelectedMessage>
{
#if MAINWINDOWVIEWMODEL_REPEAT
    /// <summary>
    /// The toolkit generates a public SelectedThemeFamilyIndex property that raises change
    /// notifications, which is why the class must stay partial. Both index fields start at 0.
    /// </summary>
    [ObservableProperty] private int _selectedThemeFamilyIndex;

    [ObservableProperty] private int _selectedLanguageIndex;
#endif

    [ObservableProperty] private bool _isRecording;
#if MAINWINDOWVIEWMODEL_REPEAT
    /// <summary>
    /// Starts empty rather than null, so bindings always receive a string.
    /// </summary>
    [ObservableProperty] private string _recordingStatusText = "";

    [ObservableProperty] private string? _connectionStatus;
#endif
    /// <summary>
    /// Backend and socket connection are separate flags, so either can be true while the other is
    /// false.
    /// </summary>
    [ObservableProperty] private bool _isBackendConnected;
    [ObservableProperty] private bool _isWebSocketConnected;
    [ObservableProperty] private bool _isBrowserLoginInProgress;

    // Account switcher
    /// <summary>
    /// Typed as object, so any item placed in AccountProfiles can be selected. Null means no
    /// selection.
    /// </summary>
    [ObservableProperty] private object? _selectedAccount;
    [ObservableProperty] private bool _isAccountSwitcherOpen;
    /// <summary>
    /// These flags and the count are stored on their own and are not recomputed from
    /// AccountProfiles here.
    /// </summary>
    [ObservableProperty] private bool _hasMultipleAccounts;
    [ObservableProperty] private bool _hasAccounts;
    [ObservableProperty] private int _activeAccountCount;
    [ObservableProperty] private bool _isAnySyncing;

    [ObservableProperty] private bool _isMicrosoftLoginInProgress;

#if MAINWINDOWVIEWMODEL_REPEAT
    // External AI CLI tools
    [ObservableProperty] private string? _cliAnthropicApiKey;
    /// <summary>
    /// Null means no key or path has been set.
    /// </summary>
    [ObservableProperty] private string? _cliGeminiApiKey;
    [ObservableProperty] private string? _cliClaudeCodePath;
    [ObservableProperty] private string? _cliGeminiCliPath;
    [ObservableProperty] private string? _cliOpenCodePath;
    [ObservableProperty] private string? _cliAiderPath;
    [ObservableProperty] private string? _cliClinePath;
    [ObservableProperty] private string? _cliContinuePath;
    [ObservableProperty] private string? _cliCursorAgentPath;
    [ObservableProperty] private string? _cliCodexCliPath;
    [ObservableProperty] private string? _cliOpenClawPath;
#endif

    // Health status
    [ObservableProperty] private bool _isClaudeCodeDetected;
    /// <summary>
    /// Only Claude Code, Gemini CLI, OpenCode and Aider have detection flags. The remaining paths
    /// have none.
    /// </summary>
    [ObservableProperty] private bool _isGeminiCliDetected;
    [ObservableProperty] private bool _isOpenCodeDetected;
    [ObservableProperty] private bool _isAiderDetected;
}
