/*
 * Holds the settings-side commands of the main window view model, which read and write bound
 * properties that this partial class shares with its other parts. Computer Use provider and model
 * lists are built from the static provider table and the saved config. MCP client servers are
 * added, edited and removed through one dialog whose text fields are parsed into a server entry.
 * The status line is refreshed from the service after each change. The rest opens file pickers for
 * CLI binary paths, raises PDF seal requests as events, switches pages, wires update-service
 * events to the UI through the dispatcher, and detects CLI agents so that only the latest run may
 * set the status text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Messages;
using Synenia.App.Core.Models;
using Synenia.App.Core.Models.Mcp;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IRecipient<SidebarFileSelectedMessage>
{
    /// <summary>
    /// Creates the configured dedicated browser profile folder and opens it in the platform file
    /// manager: explorer on Windows, open on macOS, xdg-open elsewhere. A failure in either step is
    /// only logged as a warning.
    /// </summary>
    [RelayCommand]
    private void OpenDedicatedProfileFolder()
    {
        try
        {
            var profilePath = _config.DedicatedBrowserProfilePath;
            // CreateDirectory also succeeds when the folder already exists, so the opener is never
            // handed a missing path.
            Directory.CreateDirectory(profilePath);
            var opener = OperatingSystem.IsWindows() ? "explorer"
                : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            // The path is quoted so a folder with spaces stays one argument. Shell execution is
            // used only on Windows; elsewhere the opener is started as a plain executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = opener,
                Arguments = "\"" + profilePath + "\"",
                UseShellExecute = OperatingSystem.IsWindows(),
            });
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to open profile folder");
        }
    }

    /// <summary>
    /// Builds the server status text from the service's live state. For example, running on port
    /// 5000 with 12 tool definitions gives the text with port 5000 and 12 tools; when not running
    /// it is the stopped text.
    /// </summary>
    private void UpdateMcpStatus()
    {
        if (_mcpServerService.IsRunning)
        {
            McpServerStatus = $"Laeuft auf localhost:{_mcpServerService.Port} ({_mcpServerService.GetToolDefinitions().Count} Tools)";
        }
        else
        {
            McpServerStatus = "Gestoppt";
        }
    }

    // ── Computer Use Settings ──

    private void InitComputerUseSettings()
    {
        // Loads the provider list first and then the saved values, defaulting to "openai" and
        // "gpt-4o" and to empty text for the key and custom fields.
        foreach (var provider in Synenia.App.Core.Services.ComputerUse.ComputerUseLlmService.Providers)
        {
            CuProviderOptions.Add(new ComputerUseProviderItem(provider.Id, provider.DisplayName));
        }

        CuProviderId = _config.GetSetting("ComputerUse:ProviderId") ?? "openai";
        CuModelId = _config.GetSetting("ComputerUse:ModelId") ?? "gpt-4o";
        CuApiKey = _config.GetSetting("ComputerUse:ApiKey") ?? "";
        CuCustomBaseUrl = _config.GetSetting("ComputerUse:CustomBaseUrl") ?? "";
        CuCustomModelId = _config.GetSetting("ComputerUse:CustomModelId") ?? "";
        // Runs last because it looks up the provider by the CuProviderId just set and checks the
        // saved CuModelId against that provider's models.
        UpdateCuModelOptions();
    }

    /// <summary>
    /// Rebuilds the model choices for the current provider. A provider id that matches no provider
    /// yields only the custom entry. If CuModelId is not among the options, it falls back to the
    /// first option: the provider's first model, or "__custom__" when there are no models. For
    /// example, a saved model that the provider does not list is replaced by that provider's first
    /// model.
    /// </summary>
    private void UpdateCuModelOptions()
    {
        // Cleared first so models of the previously selected provider do not remain in the list.
        CuModelOptions.Clear();
        var provider = Array.Find(Synenia.App.Core.Services.ComputerUse.ComputerUseLlmService.Providers,
            p => p.Id == CuProviderId);
        if (provider is not null)
        {
            foreach (var model in provider.Models)
            {
                CuModelOptions.Add(new ComputerUseModelItem(model.Id, model.DisplayName));
            }
        }

        // Always add "Custom..." option
        CuModelOptions.Add(new ComputerUseModelItem("__custom__", "Benutzerdefiniert..."));

        // Ensure CuModelId matches a known option or is custom
        if (!CuModelOptions.Any(m => m.Id == CuModelId))
        {
            CuModelId = CuModelOptions.FirstOrDefault()?.Id ?? "";
        }
    }

    /// <summary>
    /// Connects every configured client server. All status writes go through the dispatcher, and a
    /// failure puts the exception message into the status text instead of throwing.
    /// </summary>
    private async Task StartMcpClientAsync()
    {
        try
        {
            _dispatcher.RunOnUI(() => McpClientStatus = "Connecting...");
            await _mcpClientService.ConnectAllAsync();
            _dispatcher.RunOnUI(UpdateMcpClientStatus);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start MCP clients");
            _dispatcher.RunOnUI(() => McpClientStatus = "Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the server collection with a new snapshot and derives the summary. For example, 3
    /// servers with 2 connected and tool counts 4, 5 and 0 give "2/3 connected (9 tools)". The tool
    /// sum counts every server, not only connected ones. It sets bound properties directly, so
    /// callers run it on the UI thread or through RunOnUI.
    /// </summary>
    private void UpdateMcpClientStatus()
    {
        var statuses = _mcpClientService.GetServerStatuses();
        McpClientServers = new ObservableCollection<McpClientServerStatus>(statuses);
        int connectedCount = statuses.Count(s => s.Status == McpClientConnectionStatus.Connected);
        int totalCount = statuses.Count;
        McpClientStatus = totalCount == 0
            ? "No servers configured"
            : $"{connectedCount}/{totalCount} connected ({statuses.Sum(s => s.ToolCount)} tools)";
    }

    [RelayCommand]
    private void McpClientShowAddLocal()
    {
        // A null editing name makes McpClientSaveLocal treat the next save as a new server. Every
        // field is reset so values from an earlier edit do not carry over; index 0 is stdio.
        _mcpEditingServerName = null;
        McpAddLocalDialogTitle = "Add server";
        McpNewServerName = "";
        McpNewServerTransportIndex = 0;
        McpNewServerCommand = "";
        McpNewServerArgs = "";
        McpNewServerWorkDir = "";
        McpNewServerEnv = "";
        McpNewServerUrl = "";
        McpAddLocalError = "";
        IsMcpAddLocalDialogOpen = true;
    }

    [RelayCommand]
    private void McpClientEditServer(string serverName)
    {
        // A name with no saved entry returns without opening the dialog.
        var entries = _mcpClientService.GetConfigEntries();
        if (!entries.TryGetValue(serverName, out var entry))
            return;

        // Keeps the original name so that a rename on save removes the old entry.
        _mcpEditingServerName = serverName;
        McpAddLocalDialogTitle = "Edit server: " + serverName;
        McpNewServerName = serverName;
        // Only "http", in any letter case, selects the HTTP index 1; any other transport shows as
        // stdio.
        McpNewServerTransportIndex = string.Equals(entry.Transport, "http",
            StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        McpNewServerCommand = entry.Command ?? "";
        // Args and Env are flattened to the comma-separated text that the save path splits again.
        // For example, args ["-y","pkg"] become "-y, pkg", and env A=1 becomes "A=1".
        McpNewServerArgs = entry.Args != null ? string.Join(", ", entry.Args) : "";
        McpNewServerWorkDir = entry.WorkingDirectory ?? "";
        McpNewServerEnv = entry.Env != null
            ? string.Join(", ", entry.Env.Select(kv => kv.Key + "=" + kv.Value)) : "";
        McpNewServerUrl = entry.Url ?? "";
        McpAddLocalError = "";
        IsMcpAddLocalDialogOpen = true;
    }

    [RelayCommand]
    private void McpClientCancelAddLocal()
    {
        IsMcpAddLocalDialogOpen = false;
    }

    [RelayCommand]
    private async Task McpClientSaveLocal()
    {
        // Earlier errors are cleared first. Each failed check writes its message and returns with
        // the dialog still open.
        McpAddLocalError = "";

        if (string.IsNullOrWhiteSpace(McpNewServerName))
        {
            McpAddLocalError = "Name is required.";
            return;
        }

        // Index 0 is stdio and any other index is HTTP.
        bool isStdio = McpNewServerTransportIndex == 0;
        if (isStdio && string.IsNullOrWhiteSpace(McpNewServerCommand))
        {
            McpAddLocalError = "Command is required for stdio transport.";
            return;
        }
        if (!isStdio && string.IsNullOrWhiteSpace(McpNewServerUrl))
        {
            McpAddLocalError = "URL is required for HTTP transport.";
            return;
        }

        // Fields of the transport not chosen are set to null, so values typed before switching the
        // transport are not saved. Args are split on commas, trimmed, and empty pieces dropped: "
        // -y , pkg,," gives ["-y","pkg"].
        var entry = new McpClientServerEntry
        {
            Enabled = true,
            Transport = isStdio ? "stdio" : "http",
            Command = isStdio ? McpNewServerCommand.Trim() : null,
            Args = isStdio && !string.IsNullOrWhiteSpace(McpNewServerArgs)
                ? McpNewServerArgs.Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray()
                : null,
            WorkingDirectory = isStdio && !string.IsNullOrWhiteSpace(McpNewServerWorkDir)
                ? McpNewServerWorkDir.Trim() : null,
            Env = isStdio && !string.IsNullOrWhiteSpace(McpNewServerEnv)
                ? ParseEnvString(McpNewServerEnv) : null,
            Url = !isStdio ? McpNewServerUrl.Trim() : null,
        };

        var name = McpNewServerName.Trim();
        try
        {
            // On a rename the old entry is removed before the new name is added; with an unchanged
            // name, only AddServerAsync runs.
            if (_mcpEditingServerName != null && _mcpEditingServerName != name)
            {
                await _mcpClientService.RemoveServerAsync(_mcpEditingServerName);
            }
            await _mcpClientService.AddServerAsync(name, entry);
            // The dialog closes and the list refreshes only after the add succeeded. An exception
            // keeps the dialog open and shows its message.
            IsMcpAddLocalDialogOpen = false;
            UpdateMcpClientStatus();
        }
        catch (Exception ex)
        {
            McpAddLocalError = "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Splits on commas and then at the first '=' of each piece, trimming key and value. Pieces
    /// with no '=' or with an empty key before it are skipped, and a repeated key keeps its last
    /// value. For example, "A=1, B = x=y, C" gives A→"1" and B→"x=y". Returns null when nothing
    /// parsed, so the entry carries no Env.
    /// </summary>
    private static Dictionary<string, string>? ParseEnvString(string envStr)
    {
        var dict = new Dictionary<string, string>();
        foreach (var pair in envStr.Split(','))
        {
            var trimmed = pair.Trim();
            var eqIdx = trimmed.IndexOf('=');
            if (eqIdx > 0)
            {
                dict[trimmed[..eqIdx].Trim()] = trimmed[(eqIdx + 1)..].Trim();
            }
        }
        return dict.Count > 0 ? dict : null;
    }

    [RelayCommand]
    private async Task McpClientRemoveServer(string serverName)
    {
        // Declining the confirmation returns with nothing removed.
        var confirmed = await _dialogs.ShowConfirmAsync(
            $"Really remove MCP server \"{serverName}\"?", "Remove server");
        if (!confirmed) return;
        await _mcpClientService.RemoveServerAsync(serverName);
        UpdateMcpClientStatus();
    }

    [RelayCommand]
    private async Task McpClientReconnectServer(string serverName)
    {
        // Reconnects only the named server, then refreshes so its status and tool count appear in
        // the summary.
        await _mcpClientService.ConnectServerAsync(serverName);
        UpdateMcpClientStatus();
    }

    [RelayCommand]
    private Task McpClientLoadCatalog()
    {
        McpCatalogCategories = [];
        McpCatalogServers = [];
        McpCatalogLoaded = true;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task McpClientSearchCatalog()
    {
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task McpClientFilterCategory(string category)
    {
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task McpClientAddFromCatalog(McpCatalogServer catalogServer)
    {
        try
        {
            McpResolveResponse? resolveResult = null;
            if (resolveResult is not { Resolved: true } || resolveResult.Servers is not { Count: > 0 })
            {
                // Resolution failed — open AddLocal dialog for manual configuration
                _mcpEditingServerName = null;
                // Prefills the dialog in add mode from the catalog entry: its name and URL, with
                // stdio selected. The dialog's error line shows the resolve error or a hint to
                // configure the server manually.
                McpAddLocalDialogTitle = "Configure server: " + catalogServer.Name;
                McpNewServerName = catalogServer.Name;
                McpNewServerTransportIndex = 0; // default to stdio
                McpNewServerCommand = "";
                McpNewServerArgs = "";
                McpNewServerWorkDir = "";
                McpNewServerEnv = "";
                McpNewServerUrl = catalogServer.Url;
                McpAddLocalError = resolveResult?.Error ?? "Configuration could not be detected automatically. Please fill it in manually.";
                IsMcpAddLocalDialogOpen = true;
                return;
            }

            var resolved = resolveResult.Servers[0];

            // For stdio transports, check runtime and install package if needed
            if (resolved.Transport == "stdio" && !string.IsNullOrEmpty(resolved.Command))
            {
                // Check if the required runtime is available
                var runtimeCheck = _mcpInstallService.CheckRuntime(resolved.Runtime, resolved.Command);
                if (!runtimeCheck.Available)
                {
                    await _dialogs.ShowErrorAsync(runtimeCheck.Error!, "Prerequisite missing");
                    return;
                }

                // Install the package (idempotent - safe to re-run)
                var installResult = await _mcpInstallService.InstallPackageAsync(resolved.Command, resolved.Args);
                if (!installResult.Success)
                {
                    await _dialogs.ShowErrorAsync("Installation failed: " + installResult.Error, "Installation error");
                    return;
                }
            }

            var entry = new McpClientServerEntry
            {
                Enabled = true,
                Transport = resolved.Transport,
                Command = resolved.Command,
                Args = resolved.Args,
                Env = resolved.Env,
                Url = resolved.Transport == "http" ? resolved.Url : null,
            };

            var name = resolved.Name ?? catalogServer.Name;
            await _mcpClientService.AddServerAsync(name, entry);
            UpdateMcpClientStatus();
            await _dialogs.ShowInfoAsync("Server \"" + catalogServer.Name + "\" has been added and connected.", "Server added");
        }
        catch (Exception ex)
        {
            // Any failure while adding is logged with the catalog name and shown in an error
            // dialog rather than thrown.
            _logger.Error(ex, "Failed to add catalog server {Name}", catalogServer.Name);
            await _dialogs.ShowErrorAsync("Error while adding: " + ex.Message, "Error");
        }
    }

    /// <summary>
    /// Each browse command opens a file picker with its own title and stores the first chosen path
    /// in its CLI path setting. A cancelled dialog (null or empty result) or an empty first path
    /// leaves the setting unchanged.
    /// </summary>
    [RelayCommand]
    private async Task BrowseClaudeCodeBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose Claude Code binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliClaudeCodePath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseGeminiCliBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose Gemini CLI binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliGeminiCliPath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseOpenCodeBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose OpenCode binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliOpenCodePath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseAiderBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose Aider binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliAiderPath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseClineBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose Cline binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliClinePath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseContinueBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose Continue binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliContinuePath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseCursorAgentBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose Cursor Agent binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliCursorAgentPath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseCodexCliBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose Codex CLI binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliCodexCliPath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseOpenClawBinary()
    {
        var paths = await _fileDialogs.ShowOpenFileDialogAsync("Choose OpenClaw binary");
        if (paths is { Length: > 0 } && !string.IsNullOrEmpty(paths[0]))
        {
            CliOpenClawPath = paths[0];
        }
    }

    [RelayCommand]
    private async Task BrowseWorkingDirectory()
    {
        // Starts the folder picker at the current working directory when one is set; null leaves
        // the start folder to the dialog. Cancelling keeps the old value.
        var folder = await _fileDialogs.ShowOpenFolderDialogAsync("Choose working directory",
            string.IsNullOrEmpty(CliDefaultWorkingDirectory) ? null : CliDefaultWorkingDirectory);
        if (!string.IsNullOrEmpty(folder))
        {
            CliDefaultWorkingDirectory = folder;
        }
    }

    /// <summary>
    /// Goes through NavigateToNavItem so the Settings page is shown again even when it is already
    /// selected. If no Settings item exists, the null is ignored there.
    /// </summary>
    [RelayCommand]
    private void NavigateToSettings()
    {
        // Switch sidebar to Settings nav item
        NavigateToNavItem(NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.Settings));
    }

    // ── PDF Signing Requests ──

    /// <summary>
    /// Fired when user requests to seal a PDF (from context menu).
    /// </summary>
    public event Action<string, string>? SealPdfRequested;

    /// <summary>
    /// Fired when user requests to encrypt folder contents into a PDF envelope.
    /// </summary>
    public event Action<string>? OpenFolderSealPickerRequested;

    // ── Seal PDF (context menu) ──

    [RelayCommand]
    private void SealPdfTimestamp(FileTreeItem? item)
    {
        // Only PDF items raise the request, with the full path and a mode string; a null or
        // non-PDF item does nothing. The three seal commands differ only in the mode string, and
        // with no subscriber nothing happens.
        if (item?.IsPdf == true)
            SealPdfRequested?.Invoke(item.FullPath, "timestamp");
    }

    [RelayCommand]
    private void SealPdfQesOnDemand(FileTreeItem? item)
    {
        if (item?.IsPdf == true)
            SealPdfRequested?.Invoke(item.FullPath, "qes_on_demand");
    }

    [RelayCommand]
    private void SealPdfQesMab(FileTreeItem? item)
    {
        if (item?.IsPdf == true)
            SealPdfRequested?.Invoke(item.FullPath, "qes_mab");
    }

    [RelayCommand]
    private void OpenFolderSealPicker(FileTreeItem? item)
    {
        // Only directory items raise the picker request, passing the folder's full path.
        if (item?.IsDirectory == true)
            OpenFolderSealPickerRequested?.Invoke(item.FullPath);
    }

    public void NavigateToSettingsCategoryByName(string categoryName)
    {
        // Blank names and names that match no SettingsCategory member, ignoring case, are ignored.
        // Enum.TryParse also accepts numeric text, which converts to the enum's underlying value.
        if (string.IsNullOrWhiteSpace(categoryName))
        {
            return;
        }
        if (!Enum.TryParse<SettingsCategory>(categoryName, true, out var category))
        {
            return;
        }
        SelectSettingsCategory(NavigationPage.Settings, category);
    }

    [RelayCommand]
    private void NavigateToSkills()
    {
        // Assigning the same item again raises no selection change, so unlike NavigateToNavItem
        // this does not re-show a page that is already selected.
        SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.Skills);
    }

    [RelayCommand]
    private void NavigateToRoutines()
    {
        SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.Routines);
    }

    [RelayCommand]
    private void NavigateToProjects()
    {
        // Changing the selection lets the selection handler switch the page. When Projects is
        // already selected, no change would fire, so the cached page is assigned directly and
        // created on first use.
        if (SelectedNavigationItem?.Page != NavigationPage.Projects)
        {
            SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.Projects);
        }
        else
        {
            // Already on Projects nav item, but reset chat/tab state so dashboard shows
            CurrentPageView = _projectsPage ??= CreateProjectsPage();
        }
        // Always restore dashboard view when navigating to Projects
        IsChatTabActive = false;
        // The projects view model may still be null before the projects page exists, so the
        // dashboard flag is set only when it does exist.
        if (_projectsVm != null)
        {
            _projectsVm.IsDashboardVisible = true;
        }
    }

    [RelayCommand]
    private void NavigateToNavItem(NavigationItem? item)
    {
        // A null item, such as one not found by a FirstOrDefault lookup, is ignored.
        if (item == null) return;
        // The item already selected raises no selection change, so its page is shown again here.
        if (SelectedNavigationItem == item)
            OnSelectedNavigationItemChanged(item);
        else
            SelectedNavigationItem = item;
        // Raised even when the page is unchanged, so the page tab comes to the front.
        OnPropertyChanged(nameof(CurrentPageView));
    }

    /// <summary>
    /// Creates the chat shell page once and reuses it. All open file tabs are deactivated so that
    /// only the chat tab counts as active, and NotifyTabsChanged runs after the flags change.
    /// </summary>
    [RelayCommand]
    private void ShowAiChat()
    {
        // Show the unified shell for chat.
        CurrentPageView = _commandCenterPage ??= CreateCommandCenterPage();
        IsChatTabActive = true;
        // Deselect file tabs
        if (_projectsVm != null)
        {
            foreach (var tab in _projectsVm.OpenTabs)
                tab.IsActive = false;
        }
        NotifyTabsChanged();
    }

    [RelayCommand]
    private void NavigateToOllamaManagement()
    {
        // Created on first use and cached in its field for later navigation.
        CurrentPageView = _ollamaManagementPage ??= CreateOllamaManagementPage();
    }

    #region Initialization

    private void InitializeUpdateService()
    {
        // The current version is copied once. Each handler below writes bound properties only
        // through the dispatcher.
        CurrentAppVersion = _updateService.CurrentVersion;

        _updateService.UpdateAvailabilityChanged += available =>
        {
            _dispatcher.RunOnUI(() =>
            {
                IsUpdateAvailable = available;
                // A null new version shows as empty text.
                UpdateVersion = _updateService.NewVersion ?? "";
            });
        };

        _updateService.UpdateStatusChanged += status =>
        {
            _dispatcher.RunOnUI(() => UpdateStatusText = status);
        };

        _updateService.DownloadProgressChanged += progress =>
        {
            _dispatcher.RunOnUI(() =>
            {
                IsUpdateDownloading = true;
                // Each progress report also sets the downloading flag; nothing in this handler
                // clears it.
                UpdateDownloadProgress = progress;
            });
        };
    }

    private async Task CheckForUpdatesDelayedAsync()
    {
        try
        {
            // Waits five seconds before the first check. An exception from the delay or the first
            // check is logged, and periodic checks are then not started.
            await Task.Delay(5000); // Delay to allow UI to settle
            await _updateService.CheckForUpdateAsync();
            _updateService.StartPeriodicChecks();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Background update check failed");
        }
    }

    #endregion

    #region Commands

    /// <summary>
    /// No cloud backend is available in the local setup.
    /// </summary>
    private Task TestConnectionAsync()
    {
        // Always reports disconnected through the dispatcher and returns a completed task, so
        // awaiting callers continue at once.
        _dispatcher.RunOnUI(() =>
        {
            ConnectionStatus = L.GetString("Main_Disconnected");
            IsBackendConnected = false;
        });

        return Task.CompletedTask;
    }

    private Task ConnectCliSessionWebSocketAsync(bool forceReconnect = false)
    {
        return Task.CompletedTask;
    }

    private async Task StartMcpServerAsync()
    {
        try
        {
            // After a successful start the status text is refreshed on the UI thread. A failure is
            // logged and shown in the status text instead of being thrown.
            await _mcpServerService.StartAsync();
            _dispatcher.RunOnUI(UpdateMcpStatus);
            _logger.Information("MCP Server started on port {Port}", _mcpServerService.Port);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Failed to start MCP Server");
            _dispatcher.RunOnUI(() => McpServerStatus = $"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Counter of detection runs. Each run takes the next number, and only the run whose number is
    /// still the latest may write the status. For example, run 1 at start-up and run 2 after a path
    /// edit: if run 1 finishes last, its callback sees 2 ≠ 1 and drops its result.
    /// </summary>
    private int _cliDetectionRun;

    private async Task DetectCliCapabilitiesAsync()
    {
        try
        {
            // Runs overlap (start-up and every path edit); only the latest one may set the status line.
            var run = Interlocked.Increment(ref _cliDetectionRun);
            var caps = await _cliProcessService.DetectCapabilitiesAsync();

            var availableParts = new List<string>();
            // A null version interpolates as empty text, and Trim removes the trailing space,
            // leaving just "Claude Code".
            if (caps.ClaudeCodeAvailable)
                availableParts.Add($"Claude Code {caps.ClaudeCodeVersion}".Trim());
            if (caps.GeminiCliAvailable)
                availableParts.Add($"Gemini CLI {caps.GeminiCliVersion}".Trim());

            // Detection also runs from the start-up task off the UI thread, so the bound text is
            // set through the dispatcher, where a run that is no longer the latest is dropped.
            _dispatcher.RunOnUI(() =>
            {
                // Compares against a fresh read of the counter on the UI thread, so the check sees
                // any run started after this one.
                if (run == Volatile.Read(ref _cliDetectionRun))
                    CliStatusText = availableParts.Count > 0
                        ? $"Available: {string.Join(", ", availableParts)}"
                        : "No CLI agent found. Install claude or gemini.";
            });
        }
        catch (Exception ex)
        {
            // This path writes the status text directly rather than through the dispatcher and
            // without the latest-run check.
            _logger.Warning(ex, "Failed to detect CLI capabilities");
            CliStatusText = "CLI detection failed";
        }
    }

    [RelayCommand]
    private async Task TestConnection()
    {
        // Command wrapper over TestConnectionAsync.
        await TestConnectionAsync();
    }

    [RelayCommand]
    private async Task ExitApplication()
    {
        // Declining returns with nothing changed. Confirming ends the process at once with exit
        // code 0.
        if (await _dialogs.ShowConfirmAsync(L.GetString("Exit_Confirm"), L.GetString("Common_Exit")))
        {
            Environment.Exit(0);
        }
    }

    #endregion

    #region Browser Auth

    private void InitializeBrowserAuth()
    {
        // Cloud authentication was removed for the local setup.
    }

    [RelayCommand]
    private Task LoginWithBrowser()
    {
        // Keeps the progress flag off and puts a fixed notice in the login status.
        IsBrowserLoginInProgress = false;
        BrowserLoginStatus = "Cloud-Login wurde entfernt.";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task LogoutBrowser()
    {
        // Clears the account state and flags, invalidates the cached pages, and shows the
        // localized logged-out message; it completes synchronously.
        BrowserLoginStatus = "";
        IsBackendConnected = false;
        AccountProfiles.Clear();
        HasAccounts = false;
        HasMultipleAccounts = false;
        InvalidateCachedPages();
        StatusMessage = L.GetString("Auth_LoggedOut");
        return Task.CompletedTask;
    }

    #endregion

    #region Account Manager

    private void InitializeAccountManager()
    {
        // Starts with an empty account list, both account flags false and an active count of 0.
        AccountProfiles = [];
        HasAccounts = false;
        HasMultipleAccounts = false;
        ActiveAccountCount = 0;
    }

    private void RefreshAccountList()
    {
    }

    [RelayCommand]
    private void ToggleAccountSwitcher()
    {
        // Flips the switcher popup open or closed.
        IsAccountSwitcherOpen = !IsAccountSwitcherOpen;
    }

    [RelayCommand]
    private Task SwitchAccount(string accountId)
    {
        // Closes the switcher popup and completes at once.
        IsAccountSwitcherOpen = false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task AddNewAccount()
    {
        IsAccountSwitcherOpen = false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task RemoveAccount(string accountId)
    {
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task ToggleAccountActive(string accountId)
    {
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task LoginWithMicrosoft()
    {
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // Runs one check on demand. Unlike the delayed start-up check, nothing here catches its
        // exceptions or starts periodic checks.
        await _updateService.CheckForUpdateAsync();
    }

    #endregion
}
