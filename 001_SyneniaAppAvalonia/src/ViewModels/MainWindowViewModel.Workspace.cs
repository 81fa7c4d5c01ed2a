using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Messages;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>
/// Root ViewModel for the main application shell.
/// Contains navigation state, active page content, and updater commands.
/// </summary>
public partial class MainWindowViewModel : ObservableObject, IDisposable, IRecipient<SidebarFileSelectedMessage>
{
    #region Updater Commands

    [RelayCommand]
    private async Task InstallUpdate()
    {
        // Does nothing when no update is known, even if the command is invoked directly.
        if (!_updateService.UpdateAvailable) return;

        var confirmed = await _dialogs.ShowConfirmAsync(
            L.GetString("Update_ConfirmInstall", _updateService.NewVersion ?? ""),
            L.GetString("Update_ConfirmTitle"));

        if (confirmed)
            await _updateService.DownloadAndApplyAsync();
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        // Only hides the banner; the update service still reports the update as available.
        IsUpdateAvailable = false;
    }

    #endregion

    #region Writing Mode Commands

    /// <summary>Toggle distraction-free writing mode</summary>
    [RelayCommand]
    private void ToggleWritingMode()
    {
        IsWritingMode = !IsWritingMode;
    }

    /// <summary>Start speed reading mode for the current editor content</summary>
    [RelayCommand]
    private void StartSpeedReading()
    {
        var text = _projectsVm?.EditorContent ?? "";
        // Strip markdown formatting for cleaner reading (preserves text content)
        text = System.Text.RegularExpressions.Regex.Replace(text, @"[*_`#>\-\[\]\(\)!]", " ");
        // Collapses the spaces left by the markup replacement, and any newlines or tabs, into
        // single spaces so no empty words remain.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();

        // Splitting on single spaces is enough because the whitespace runs were collapsed just
        // above; empty or markup-only content yields no words and the mode is not entered.
        _speedReadingWords = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (_speedReadingWords.Length == 0) return;

        _speedReadingIndex = 0;
        SpeedReadingTotal = _speedReadingWords.Length;
        SpeedReadingProgress = 0;
        SpeedReadingWord = _speedReadingWords[0];
        IsSpeedReadingMode = true;
        // Must come after IsSpeedReadingMode is set and while IsSpeedReadingPlaying is still false
        // from the last stop, so the toggle takes the start branch.
        PlayPauseSpeedReading(); // auto-start
    }

    /// <summary>Toggle play/pause for speed reading</summary>
    [RelayCommand]
    private void PlayPauseSpeedReading()
    {
        if (IsSpeedReadingPlaying)
        {
            // Disposing and nulling the timer before clearing the flag keeps a paused reader from
            // advancing on a later tick.
            _speedReadingTimer?.Dispose();
            _speedReadingTimer = null;
            IsSpeedReadingPlaying = false;
        }
        else
        {
            IsSpeedReadingPlaying = true;
            // Interval is one minute split by the WPM, clamped to at least 60 so zero or negative
            // values cannot divide by zero or produce a negative period; 300 WPM gives 60000 / 300
            // = 200 ms, and anything under 60 runs at 1000 ms.
            var intervalMs = (int)(60000.0 / Math.Max(SpeedReadingWpm, 60));
            _speedReadingTimer = new System.Threading.Timer(_ =>
            {
                // The timer callback runs on a thread-pool thread, so every index and property
                // update is marshalled to the UI thread before bound properties change.
                _dispatcher.RunOnUI(() =>
                {
                    // Stops once the last word is shown, so the index never goes past Length - 1;
                    // the timer disposes itself here and is cleared so a later play starts a fresh
                    // timer.
                    if (_speedReadingIndex >= _speedReadingWords.Length - 1)
                    {
                        // End of content — stop
                        _speedReadingTimer?.Dispose();
                        _speedReadingTimer = null;
                        IsSpeedReadingPlaying = false;
                        return;
                    }
                    _speedReadingIndex++;
                    SpeedReadingWord = _speedReadingWords[_speedReadingIndex];
                    // Progress counts words shown so far, one ahead of the zero-based index,
                    // reaching SpeedReadingTotal on the last word.
                    SpeedReadingProgress = _speedReadingIndex + 1;
                });
            }, null, intervalMs, intervalMs);
        }
    }

    /// <summary>Stop speed reading and close the overlay</summary>
    [RelayCommand]
    private void StopSpeedReading()
    {
        // Disposes the timer in case the reader is closed mid-play; otherwise ticks would keep
        // changing the word after the overlay hides.
        _speedReadingTimer?.Dispose();
        _speedReadingTimer = null;
        IsSpeedReadingPlaying = false;
        IsSpeedReadingMode = false;
    }

    #endregion

    // ===== EXPOSED SUB-VIEWMODELS (for XAML bindings) =====

    public SidebarViewModel Sidebar => _sidebar;

    // ===== TABBED FILE WORKFLOW =====

    /// <summary>
    /// Handles a file selected in the sidebar: switches to the Projects page if not already there
    /// and hides the chat tab and the dashboard.
    /// </summary>
    public void Receive(SidebarFileSelectedMessage message)
    {
        var projectsItem = NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.Projects);
        if (projectsItem != null && SelectedNavigationItem?.Page != NavigationPage.Projects)
        {
            SelectedNavigationItem = projectsItem;
        }
        // Always swap back from Chat view
        CurrentPageView = _projectsPage ??= CreateProjectsPage();

        IsChatTabActive = false;
        if (_projectsVm != null) _projectsVm.IsDashboardVisible = false;
        // Tab-derived properties are computed from _projectsVm and raise no change events of their
        // own, so they are announced by hand after every switch.
        NotifyTabsChanged();
    }

    /// <summary>Expose the tab list for XAML bindings</summary>
    public ObservableCollection<FileTab>? OpenTabs => _projectsVm?.OpenTabs;

    /// <summary>Whether there are any open file tabs</summary>
    public bool HasOpenTabs => _projectsVm?.OpenTabs.Count > 0;

    /// <summary>Whether the tab bar should be visible (Editor tabs OR AI Chat is active)</summary>
    public bool ShowTabBar => HasOpenTabs && !IsWritingMode && (IsChatTabActive || IsEditorActive);

    /// <summary>Breadcrumb path for the current project + file: "Project / relative/path/file.md"</summary>
    public string CurrentBreadcrumb
    {
        get
        {
            if (_projectsVm?.CurrentProject == null) return "";
            var projectName = _projectsVm.CurrentProject.Name;
            var activeTab = _projectsVm.OpenTabs.FirstOrDefault(t => t.IsActive);
            if (activeTab == null) return projectName;

            // Compute relative path from project root to file
            var relativePath = Path.GetRelativePath(
                _projectsVm.CurrentProject.Path, activeTab.FilePath);
            // Normalize separators to forward slash for display
            relativePath = relativePath.Replace(Path.DirectorySeparatorChar, '/');
            return $"{projectName} / {relativePath}";
        }
    }

    /// <summary>Whether the breadcrumb should be visible</summary>
    public bool HasBreadcrumb => !string.IsNullOrEmpty(CurrentBreadcrumb) && HasOpenTabs;

    // ===== FILE STATS (forwarded from ProjectsViewModel) =====

    public int WordCount => _projectsVm?.WordCount ?? 0;
    /// <summary>
    /// These stats forward the Projects page values and fall back to zero or empty until that page
    /// exists.
    /// </summary>
    public int CharCount => _projectsVm?.CharCount ?? 0;
    public string ReadingTime => _projectsVm?.ReadingTime ?? "";
    public bool HasFileStats => _projectsVm?.IsFileOpen ?? false;

    /// <summary>Switch to the AI Chat tab, showing the AI agent panel</summary>
    [RelayCommand]
    private void SwitchToChatTab()
    {
        ShowAiChat();
    }

    /// <summary>Close a specific tab</summary>
    [RelayCommand]
    private async Task CloseTab(FileTab tab)
    {
        if (_projectsVm == null || tab == null) return;
        await _projectsVm.CloseTabCommand.ExecuteAsync(tab);
        // Re-publish tab-derived properties since they depend on collection count and active tab
        NotifyTabsChanged();
    }

    internal void NotifyTabsChanged()
    {
        OnPropertyChanged(nameof(OpenTabs));
        OnPropertyChanged(nameof(HasOpenTabs));
        OnPropertyChanged(nameof(ShowTabBar));
        OnPropertyChanged(nameof(CurrentBreadcrumb));
        OnPropertyChanged(nameof(HasBreadcrumb));
    }

    #region Command Palette

    /// <summary>Expose command palette service for XAML binding (overlay visibility, query, results)</summary>
    public CommandPaletteService CommandPalette => _commandPalette;

    /// <summary>Lazily resolved settings VM. Also wires PropertyChanged to trigger Ollama probes on tab switch.</summary>
    public SettingsViewModel Settings
    {
        get
        {
            if (_settings == null)
            {
                _settings = new SettingsViewModel();
                // Subscribed once when first created; the handler stays attached for the life of
                // this view model.
                _settings.PropertyChanged += OnSettingsPropertyChanged;
            }
            return _settings;
        }
    }

    /// <summary>
    /// When the user switches TO the Ollama settings tab, auto-probe if no probe is currently running
    /// (idle or after a failed attempt), so the tab does not keep showing a stale failure.
    /// </summary>
    private void OnSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsViewModel.ActiveCategory))
            return;

        // Probes only when no probe is running, so fast category switches cannot start overlapping
        // probes.
        if ((_settings?.IsOllama ?? false) && !OllamaSettings.IsProbing)
        {
            OllamaSettings.ProbeCommand.Execute(null);
        }
    }

    /// <summary>Lazily resolved onboarding ViewModel</summary>
    public OnboardingViewModel Onboarding => _onboarding ??= CreateOnboarding();

    /// <summary>Agents the onboarding finds show in the settings, the status line and the Command Center at once, as after a path edit.</summary>
    private OnboardingViewModel CreateOnboarding()
    {
        var onboarding = _serviceProvider.GetRequiredService<OnboardingViewModel>();
        onboarding.CliStatusRefreshed += () =>
        {
            RefreshCliDetection();
            RefreshCommandCenterAgents();
            _ = DetectCliCapabilitiesAsync();
        };
        return onboarding;
    }

    /// <summary>Profile settings ViewModel (display name, organization, URL, credentials)</summary>
    public ProfileSettingsViewModel ProfileSettings =>
        _profileSettings ??= _serviceProvider.GetRequiredService<ProfileSettingsViewModel>();

    /// <summary>Swiss Trust Layer settings ViewModel</summary>
    public SwissTrustLayerSettingsViewModel SwissTrustLayer =>
        _swissTrustLayer ??= _serviceProvider.GetRequiredService<SwissTrustLayerSettingsViewModel>();

    /// <summary>Open onboarding modal</summary>
    [RelayCommand]
    private void OpenOnboarding()
    {
        Onboarding.OpenCommand.Execute(null);
    }

    /// <summary>Toggle command palette overlay</summary>
    [RelayCommand]
    private void ToggleCommandPalette()
    {
        _commandPalette.Toggle();
    }

    /// <summary>Open graph visualization (navigate to GraphView page)</summary>
    [RelayCommand]
    private void OpenGraphView()
    {
        var graphItem = NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.GraphView);
        if (graphItem != null)
        {
            SelectedNavigationItem = graphItem;
        }
    }

    /// <summary>Navigate to the SPARQL query page.</summary>
    [RelayCommand]
    private void OpenSparqlView()
    {
        var sparqlItem = NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.SparqlQuery);
        if (sparqlItem != null)
        {
            SelectedNavigationItem = sparqlItem;
        }
    }

    /// <summary>Close command palette</summary>
    [RelayCommand]
    private void CloseCommandPalette()
    {
        _commandPalette.Close();
    }

    /// <summary>Execute a specific command palette item (from click)</summary>
    [RelayCommand]
    private void ExecuteCommandPaletteItem(CommandPaletteItem item)
    {
        _commandPalette.Execute(item);
    }

    /// <summary>Move selection up in command palette</summary>
    [RelayCommand]
    private void CommandPaletteMoveUp()
    {
        _commandPalette.MoveSelection(-1);
    }

    /// <summary>Move selection down in command palette</summary>
    [RelayCommand]
    private void CommandPaletteMoveDown()
    {
        _commandPalette.MoveSelection(1);
    }

    /// <summary>Confirm selection in command palette (Enter key)</summary>
    [RelayCommand]
    private void CommandPaletteConfirm()
    {
        _commandPalette.ExecuteSelected();
    }

    /// <summary>Platform-specific modifier key label for shortcuts</summary>
    private static string Mod => OperatingSystem.IsMacOS() ? "⌘" : "Ctrl+";

    /// <summary>Platform-specific shift key label for shortcuts</summary>
    private static string Shift => OperatingSystem.IsMacOS() ? "⇧" : "Shift+";

    #endregion

    #region About & Support

    [RelayCommand]
    private void ShowAbout()
    {
        IsAboutDialogOpen = true;
    }

    [RelayCommand]
    private void CloseAbout()
    {
        IsAboutDialogOpen = false;
    }

    /// <summary>Open a URL in the system's default handler</summary>
    [RelayCommand]
    private void OpenUrl(string url)
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Windows the shell resolves the URL to the default handler; other platforms
                // pass it as one argument to the system opener so its characters are not split by
                // a shell.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var startInfo = new ProcessStartInfo("open");
                startInfo.ArgumentList.Add(url);
                Process.Start(startInfo);
            }
            else
            {
                var startInfo = new ProcessStartInfo("xdg-open");
                startInfo.ArgumentList.Add(url);
                Process.Start(startInfo);
            }
        }
        catch (Exception ex)
        {
            // Failure to launch is logged and swallowed, so a missing opener never crashes the
            // command.
            _logger.Warning(ex, "Failed to open URL: {Url}", url);
        }
    }

    [RelayCommand]
    private void OpenRemoteSupport()
    {
        OpenUrl(_config.RemoteSupportUrl);
    }

    [RelayCommand]
    private void OpenSupportRequest()
    {
        var baseUrl = _config.SupportRequestUrl;
        // Uses "&" when the configured URL already has a query string, so appended parameters
        // extend it instead of starting a second one.
        var separator = baseUrl.Contains('?') ? "&" : "?";
        // Subject and description are escaped because they are free user text; null becomes an
        // empty value so the parameter is always present.
        var url = $"{baseUrl}{separator}source=app" +
            $"&minutes={Settings.SupportMinutes}" +
            $"&subject={Uri.EscapeDataString(Settings.SupportSubject ?? string.Empty)}" +
            $"&description={Uri.EscapeDataString(Settings.SupportDescription ?? string.Empty)}";
        OpenUrl(url);
    }

    #endregion

    public void Dispose()
    {
        _updateService?.Dispose();
        _mcpServerService?.Dispose();
        // DisposeAsync is started but not awaited, so this method can return before that cleanup
        // is done.
        _mcpClientService?.DisposeAsync();
        _sidebar?.Dispose();
        // Unregisters from the messenger so no SidebarFileSelectedMessage reaches this instance
        // after disposal.
        WeakReferenceMessenger.Default.UnregisterAll(this);
        _logger.Information("MainWindowViewModel disposed");
    }
}
