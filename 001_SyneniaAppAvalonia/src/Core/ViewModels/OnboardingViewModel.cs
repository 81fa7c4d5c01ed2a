using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>First-start onboarding: whether it opens by itself, its open state and the CLI-tool card actions.</summary>
public partial class OnboardingViewModel : ObservableObject
{
    private const string CompletedKey = "Onboarding:Completed";
    private readonly ConfigurationService _config;

    [ObservableProperty] private bool _isOpen;

    public event Action<string>? NavigateToSettingsCategoryRequested;

    public OnboardingViewModel(ConfigurationService config) => _config = config;

    public bool ShouldAutoOpen() => !string.Equals(_config.GetSetting(CompletedKey), "true", StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private void Open() => IsOpen = true;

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
    public string Description { get; init; } = "";
    public string InstallCommand { get; init; } = "";
    public string DocsUrl { get; init; } = "";
    public bool IsRecommended { get; init; }
    [ObservableProperty] private bool _isInstalled;
    [ObservableProperty] private string _statusLabel = "";
}
