using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>First-start onboarding: whether it opens by itself, its open state and the CLI-tool card actions.</summary>
public partial class OnboardingViewModel : ObservableObject
{
    private const string CompletedKey = "Onboarding:Completed";
    private readonly ConfigurationService _config;

    [ObservableProperty] private bool _isOpen;

    public event Action<string>? NavigateToSettingsCategoryRequested;

    /// <summary>Raised when the CLI tools are looked up again and when onboarding finishes.</summary>
    public event Action? CliStatusRefreshed;

    public OnboardingViewModel(ConfigurationService config) => _config = config;

    /// <summary>The CLI assistants of the AI-assistants step; Exe is the name looked up on PATH.</summary>
    public ObservableCollection<OnboardingCliTool> CliTools { get; } = new()
    {
        new() { Name = "Claude Code", Exe = "claude", IsRecommended = true, DescriptionKey = "Settings_ClaudeCodeEnabledDesc",
            InstallCommand = "npm install -g @anthropic-ai/claude-code", DocsUrl = "https://docs.anthropic.com/en/docs/claude-code" },
        new() { Name = "Gemini CLI", Exe = "gemini", DescriptionKey = "Settings_GeminiCliEnabledDesc",
            InstallCommand = "npm install -g @google/gemini-cli", DocsUrl = "https://github.com/google-gemini/gemini-cli" },
        new() { Name = "OpenCode", Exe = "opencode", DescriptionKey = "Settings_OpenCodeEnabledDesc",
            InstallCommand = "npm install -g opencode-ai", DocsUrl = "https://opencode.ai/docs" },
    };

    public bool ShouldAutoOpen() => !string.Equals(_config.GetSetting(CompletedKey), "true", StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private void Open()
    {
        RefreshCliStatus();
        IsOpen = true;
    }

    /// <summary>Skip and finish both close the overlay and mark onboarding done, so it does not open by itself again.</summary>
    [RelayCommand]
    private void Finish()
    {
        IsOpen = false;
        _config.UpdateSetting(CompletedKey, "true");
        CliStatusRefreshed?.Invoke();
    }

    [RelayCommand]
    private void RefreshCliStatus()
    {
        foreach (var tool in CliTools)
        {
            var path = CliAgentDetector.Resolve(null, tool.Exe);
            tool.IsInstalled = path is not null;
            tool.Description = L.GetString(tool.DescriptionKey);
            tool.StatusLabel = path ?? L.GetString("Standalone_CliNotFound");
        }
        CliStatusRefreshed?.Invoke();
    }

    [RelayCommand]
    private void OpenSettingsCategory(string? category)
    {
        if (string.IsNullOrEmpty(category)) return;
        Finish();
        NavigateToSettingsCategoryRequested?.Invoke(category);
    }

    [RelayCommand]
    private async Task CopyInstallCommand(OnboardingCliTool? tool)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (tool is null || window?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(tool.InstallCommand);
    }

    [RelayCommand]
    private void OpenDocs(OnboardingCliTool? tool)
    {
        if (string.IsNullOrEmpty(tool?.DocsUrl)) return;
        Process.Start(new ProcessStartInfo(tool.DocsUrl) { UseShellExecute = true });
    }
}

/// <summary>An external CLI assistant shown as a card in the onboarding's AI-assistants step.</summary>
public partial class OnboardingCliTool : ObservableObject
{
    public string Name { get; init; } = "";
    public string Exe { get; init; } = "";
    public string DescriptionKey { get; init; } = "";
    public string InstallCommand { get; init; } = "";
    public string DocsUrl { get; init; } = "";
    public bool IsRecommended { get; init; }
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _statusLabel = "";
}
