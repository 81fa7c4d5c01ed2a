/*
 * Holds the Command Center's layout flags and workspace root, and lists which enabled CLI agents
 * can be found on this machine. RefreshCliAgentsAsync checks nine configured candidates on a
 * worker thread, then replaces the contents of CliAgents on the UI thread through the dispatcher.
 * Opening Settings is left to whoever subscribes to OpenSettingsRequested.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>View model of the Command Center: its workspace root and the enabled CLI agents found on this machine.</summary>
public partial class CommandCenterViewModel : ObservableObject
{
    private readonly ConfigurationService _config;
    private readonly IDispatcherService _dispatcher;

    [ObservableProperty] private bool _isMobile;
    [ObservableProperty] private bool _isSessionsPanelOpen = true;
    [ObservableProperty] private string? _workspaceRoot;

    public ObservableCollection<string> CliAgents { get; } = new();

    /// <summary>
    /// With no subscriber, OpenSettings does nothing.
    /// </summary>
    public event Action? OpenSettingsRequested;

    public CommandCenterViewModel(ConfigurationService config, IDispatcherService dispatcher)
    {
        _config = config;
        _dispatcher = dispatcher;
    }

    public void ApplyWorkspaceRoot(string? root) => WorkspaceRoot = root;

    /// <summary>Asks the main window to open Settings, where the CLI agents are enabled.</summary>
    public void OpenSettings() => OpenSettingsRequested?.Invoke();

    public async Task RefreshCliAgentsAsync()
    {
        // Each entry holds the enabled flag, the configured path, the executable name to look for
        // and the name shown.
        var candidates = new (bool Enabled, string? Path, string Exe, string Name)[]
        {
            (_config.ClaudeCodeEnabled, _config.ClaudeCodePath, "claude", "Claude Code"),
            (_config.GeminiCliEnabled, _config.GeminiCliPath, "gemini", "Gemini CLI"),
            (_config.OpenCodeEnabled, _config.OpenCodePath, "opencode", "OpenCode"),
            (_config.AiderEnabled, _config.AiderPath, "aider", "Aider"),
            (_config.ClineEnabled, _config.ClinePath, "cline", "Cline"),
            (_config.ContinueEnabled, _config.ContinuePath, "continue", "Continue"),
            (_config.CursorAgentEnabled, _config.CursorAgentPath, "cursor-agent", "Cursor Agent"),
            (_config.CodexCliEnabled, _config.CodexCliPath, "codex", "Codex CLI"),
            (_config.OpenClawEnabled, _config.OpenClawPath, "openclaw", "OpenClaw"),
        };
        // Detection runs on the thread pool, off the UI thread. Because of the && short-circuit, a
        // disabled agent is never probed.
        var found = await Task.Run(() => candidates
            .Where(c => c.Enabled && CliAgentDetector.IsAvailable(c.Path, c.Exe))
            .Select(c => c.Name).ToList());
        // The bound collection is changed only on the UI thread. It is cleared and refilled in
        // candidate order.
        _dispatcher.RunOnUI(() =>
        {
            CliAgents.Clear();
            foreach (var name in found) CliAgents.Add(name);
        });
    }
}
