using Avalonia;
using Avalonia.Controls;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.Views;
using Synenia.App.Core.Messages;
using Synenia.App.Core.Models;
using Synenia.App.Core.Models.Mcp;
using Synenia.App.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Synenia.App.Avalonia.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IRecipient<SidebarFileSelectedMessage>
{
    partial void OnCuProviderIdChanged(string value)
    {
        // While the Settings page binds its boxes, the provider box sends null and then the stored
        // id again; neither is a choice, and rebuilding the model list would overwrite the model.
        if (value is null || value == _config.GetSetting("ComputerUse:ProviderId")) return;
        // The new provider is persisted before the model list is rebuilt from it.
        _config.UpdateSetting("ComputerUse:ProviderId", value);
        UpdateCuModelOptions();
    }
    partial void OnCuModelIdChanged(string value) { if (value is not null) _config.UpdateSetting("ComputerUse:ModelId", value); }
    partial void OnCuApiKeyChanged(string value) => _config.UpdateSetting("ComputerUse:ApiKey", value);
    partial void OnCuCustomBaseUrlChanged(string value) => _config.UpdateSetting("ComputerUse:CustomBaseUrl", value);
    partial void OnCuCustomModelIdChanged(string value) => _config.UpdateSetting("ComputerUse:CustomModelId", value);
    partial void OnBetaFeaturesEnabledChanged(bool value)
    {
        _config.BetaFeaturesEnabled = value;
        // Navigation items depend on the beta flag, so the list is rebuilt whenever the flag
        // changes.
        InitializeNavigation();
    }

    partial void OnIsWritingModeChanged(bool value)
    {
        if (value)
        {
            // The sidebar state is saved on entering writing mode so leaving restores what the
            // user had, instead of always expanding it.
            _previousSidebarCollapsed = _sidebar.IsSidebarCollapsed;
            _sidebar.IsSidebarCollapsed = true;
        }
        else
        {
            _sidebar.IsSidebarCollapsed = _previousSidebarCollapsed;
        }
        // ShowTabBar depends on writing mode, so it has no generated change notification and must
        // be raised here.
        OnPropertyChanged(nameof(ShowTabBar));
    }

    partial void OnSpeedReadingWpmChanged(int value)
    {
        // If playing, restart timer with new speed
        if (IsSpeedReadingPlaying)
        {
            // The old timer is disposed before the new one is created, so only one timer advances
            // the index at a time.
            _speedReadingTimer?.Dispose();
            // One word per tick: 60000 ms divided by words per minute, so 300 wpm gives a 200 ms
            // interval. Rates below 60 are clamped to 60, so the interval never exceeds 1000 ms.
            var interval = (int)(60000.0 / Math.Max(60, value));
            _speedReadingTimer = new System.Threading.Timer(_ =>
            {
                // The timer callback runs on a thread-pool thread. Reading and updating the word
                // state is marshalled to the UI thread because those properties are bound to the
                // view.
                _dispatcher.RunOnUI(() =>
                {
                    // Stops on the last word rather than past it, so the index never goes out of
                    // range. The timer disposes itself and the playing flag drops.
                    if (_speedReadingIndex >= _speedReadingWords.Length - 1)
                    {
                        _speedReadingTimer?.Dispose();
                        _speedReadingTimer = null;
                        IsSpeedReadingPlaying = false;
                        return;
                    }
                    _speedReadingIndex++;
                    SpeedReadingWord = _speedReadingWords[_speedReadingIndex];
                    // Progress is one-based: index 0 shows as 1 of N.
                    SpeedReadingProgress = _speedReadingIndex + 1;
                });
            }, null, interval, interval);
        }
    }

#if MAINWINDOWVIEWMODEL_REPEAT
    [RelayCommand]
    private async Task OpenSyneniaWorkspaceFileAsync(string key)
    {
        // Only known workspace file keys open a tab. Any other key is ignored.
        if (!SyneniaWorkspaceFileKeys.Contains(key))
        {
            return;
        }

        await ShowDocumentTabAsync(key);
    }

    [RelayCommand]
    private async Task OpenSyneniaAgentAuditLogAsync()
    {
        var path = GetSyneniaAgentAuditLogPath();
        // GetDirectoryName can return null or empty for a bare file name. Creating the folder is
        // skipped in that case.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // An empty log file is created on first use so the document tab has a file to open. An
        // existing log is never overwritten.
        if (!File.Exists(path))
        {
            await File.WriteAllTextAsync(path, string.Empty);
        }

        await ShowDocumentTabAsync(SyneniaAgentAuditLogKey);
    }

    [RelayCommand]
    private async Task OpenDedicatedBrowserForLoginAsync()
    {
        await ComputerUseViewModel.OpenDedicatedBrowserForLoginCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task StartDefaultBrowserWithDebugAsync()
    {
        await ComputerUseViewModel.StartDefaultBrowserWithDebugCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        try
        {
            var logDir = _config.StoragePath;
            if (Directory.Exists(logDir))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = logDir, UseShellExecute = true });
            else
                SettingsStatusText = "Log folder not found.";
        }
        catch { }
    }

    [RelayCommand]
    private void OpenDedicatedProfileFolder()
    {
        try
        {
            var profileDir = GetDedicatedBrowserProfileDir();
            if (Directory.Exists(profileDir))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = profileDir, UseShellExecute = true });
            else
                SettingsStatusText = "Profile folder not found.";
        }
        catch { }
    }

    [RelayCommand]
    private void McpClientShowAddLocal()
    {
        // Clearing the editing name marks the form as a new entry rather than an edit of an
        // existing server.
        McpClientShowAddLocalForm = true;
        McpClientEditingServerName = null;
        McpClientNewName = string.Empty;
        McpClientNewCommand = string.Empty;
        // Fresh collections replace the old ones, so bound lists from a previous edit do not carry
        // over.
        McpClientNewArgs = new ObservableCollection<string>();
        McpClientNewEnv = new ObservableCollection<McpKeyValuePair>();
        McpClientIsHttp = false;
        McpClientNewUrl = string.Empty;
        McpClientNewHeaders = new ObservableCollection<McpKeyValuePair>();
        McpClientConnectTimeoutSeconds = null;
    }

    [RelayCommand]
    private void McpClientEditServer(string? name)
    {
        // An unknown or null server name does nothing. The form stays in its current state.
        if (name is null || !_mcpClientService.TryGetConnection(name, out var connection))
            return;

        McpClientEditingServerName = name;
        McpClientNewName = name;
        McpClientIsHttp = connection.IsHttp;
        // Fields for the other transport are cleared, so switching the type later does not carry
        // stale values.
        if (connection.IsHttp)
        {
            // An HTTP connection is expected to have a URL, and a stdio connection is expected to
            // have a command.
            McpClientNewUrl = connection.Url!;
            McpClientNewHeaders = new ObservableCollection<McpKeyValuePair>(
                connection.Headers?.Select(kv => new McpKeyValuePair { Key = kv.Key, Value = kv.Value })
                    ?? Enumerable.Empty<McpKeyValuePair>());
            McpClientNewCommand = string.Empty;
            McpClientNewArgs = new ObservableCollection<string>();
            McpClientNewEnv = new ObservableCollection<McpKeyValuePair>();
        }
        else
        {
            McpClientNewCommand = connection.Command!;
            McpClientNewArgs = new ObservableCollection<string>(connection.Args ?? Enumerable.Empty<string>());
            McpClientNewEnv = new ObservableCollection<McpKeyValuePair>(
                connection.EnvironmentVariables?.Select(kv => new McpKeyValuePair { Key = kv.Key, Value = kv.Value })
                    ?? Enumerable.Empty<McpKeyValuePair>());
            McpClientNewUrl = string.Empty;
            McpClientNewHeaders = new ObservableCollection<McpKeyValuePair>();
        }
        McpClientConnectTimeoutSeconds = connection.ConnectTimeoutSeconds;
        McpClientShowAddLocalForm = true;
    }

    [RelayCommand]
    private void McpClientCancelAddLocal()
    {
        McpClientShowAddLocalForm = false;
        McpClientEditingServerName = null;
    }

    [RelayCommand]
    private async Task McpClientSaveLocal()
    {
        // Validation fails silently: a missing name, a missing command for stdio, or a missing URL
        // for HTTP returns without a status message.
        if (string.IsNullOrWhiteSpace(McpClientNewName))
            return;

        if (!McpClientIsHttp && string.IsNullOrWhiteSpace(McpClientNewCommand))
            return;

        if (McpClientIsHttp && string.IsNullOrWhiteSpace(McpClientNewUrl))
            return;

        try
        {
            // The trimmed name is captured before the form is reset, because the status message
            // needs it afterwards.
            var savedName = McpClientNewName.Trim();
            if (McpClientIsHttp)
            {
                var headers = BuildMcpHeaders();
                _config.AddMcpServer(McpClientNewName.Trim(), McpClientNewUrl.Trim(), headers, McpClientConnectTimeoutSeconds);
            }
            else
            {
                var args = BuildMcpArgs();
                var env = BuildMcpEnv();
                _config.AddMcpServer(McpClientNewName.Trim(), McpClientNewCommand.Trim(), args, env, McpClientConnectTimeoutSeconds);
            }

            McpClientShowAddLocalForm = false;
            McpClientEditingServerName = null;
            McpClientNewName = string.Empty;
            McpClientNewCommand = string.Empty;
            McpClientNewArgs = new ObservableCollection<string>();
            McpClientNewEnv = new ObservableCollection<McpKeyValuePair>();
            McpClientIsHttp = false;
            McpClientNewUrl = string.Empty;
            McpClientNewHeaders = new ObservableCollection<McpKeyValuePair>();

            UpdateSyneniaAgentOptions();
            await RefreshMcpClientServerStatusAsync();

            var loadFailed = false;
            // All configured servers are reloaded, not only the saved one. The failed-name set is
            // replaced or cleared to match the latest load.
            var configuredServers = BuildMcpServerConfigurations(_config.GetMcpServers());
            if (configuredServers.Count > 0)
            {
                var loadResult = await _mcpClientService.LoadServersAsync(configuredServers);
                loadFailed = loadResult.HasFailures;
                if (loadResult.HasFailures)
                    _mcpClientFailedServerNames = loadResult.FailedServerNames;
                else
                    _mcpClientFailedServerNames.Clear();

                if (ComputerUseViewModel.ShowMcpTab)
                    await ComputerUseViewModel.RefreshMcpToolsAsync();

                RefreshHeaderButtons();
            }

            if (loadFailed)
            {
                // Any failure in the reload produces this message, even when the failing server is
                // not the one just saved.
                McpClientStatusText = $"Server saved, but failed to connect. Check the server name and command path.";
            }
            else
            {
                McpClientStatusText = $"Server '{savedName}' saved.";
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MCP] Failed to save server: {ex.Message}");
            McpClientStatusText = $"Failed to save server: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task McpClientRemoveServer(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            // The name is dropped from the failure set first, so a removed server never keeps a
            // failed badge.
            _mcpClientFailedServerNames.Remove(name);
            _config.RemoveMcpServer(name);
            UpdateSyneniaAgentOptions();
            await RefreshMcpClientServerStatusAsync();

            if (ComputerUseViewModel.ShowMcpTab)
                await ComputerUseViewModel.RefreshMcpToolsAsync();

            RefreshHeaderButtons();

            // Once no server remains connected, the connected flag and all failure markers are
            // reset.
            if (_mcpClientService.ConnectedServerCount == 0)
            {
                IsMcpClientConnected = false;
                _mcpClientFailedServerNames.Clear();
            }

            McpClientStatusText = $"Server '{name}' removed.";
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MCP] Failed to remove server: {ex.Message}");
            McpClientStatusText = $"Failed to remove server: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task McpClientReconnectServer(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return;

        var servers = _mcpClientService.GetServers();
        // The lookup ignores case, but removal uses the name as passed in.
        var server = servers.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        // A name the service does not know returns quietly without reconnecting.
        if (server is null)
            return;

        // The server definition is captured before removal, so it can be reconnected with the same
        // settings.
        await _mcpClientService.RemoveServerAsync(name);
        await _mcpClientService.ConnectAsync(server);

        if (ComputerUseViewModel.ShowMcpTab)
            await ComputerUseViewModel.RefreshMcpToolsAsync();

        RefreshHeaderButtons();
    }

    [RelayCommand]
    private async Task McpClientLoadCatalog()
    {
        await EnsureMcpCatalogLoadedAsync(forceRefresh: true);
    }

    [RelayCommand]
    private async Task McpClientSearchCatalog()
    {
        var filtered = PerformCatalogSearch(McpGlobalSearchText);
        // The filtered results are copied into a new list, so the bound property gets a new
        // instance and the view refreshes.
        McpClientFilteredCatalog = new List<McpCatalogServer>(filtered);
        McpClientCatalogStatus = $"Showing {McpClientFilteredCatalog.Count} servers matching \"{McpGlobalSearchText.Trim()}\"";
        // Keeps the async command signature even though the work is synchronous.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task McpClientFilterCategory(string? category)
    {
        // A null category means "All".
        McpClientSelectedCategory = category ?? "All";
        // An active search filters registry results. Otherwise the official list is filtered.
        if (HasSearchFilter)
            FilterRegistryServers();
        else
            FilterOfficialServers();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task McpClientAddFromCatalog(McpCatalogServer? server)
    {
        if (server is null) return;

        try
        {
            if (server.IsHttp)
            {
                var headers = BuildMcpHeaders();
                _config.AddMcpServer(server.Name, server.Url!, headers, null);
            }
            else
            {
                var args = BuildMcpArgs();
                var env = BuildMcpEnv();
                _config.AddMcpServer(server.Name, server.Command!, args, env, null);
            }

            UpdateSyneniaAgentOptions();
            await RefreshMcpClientServerStatusAsync();

            // As with a manual save, every configured server is reloaded after the catalog entry
            // is added.
            var configuredServers = BuildMcpServerConfigurations(_config.GetMcpServers());
            if (configuredServers.Count > 0)
            {
                var loadResult = await _mcpClientService.LoadServersAsync(configuredServers);
                if (loadResult.HasFailures)
                    _mcpClientFailedServerNames = loadResult.FailedServerNames;
                else
                    _mcpClientFailedServerNames.Clear();

                if (ComputerUseViewModel.ShowMcpTab)
                    await ComputerUseViewModel.RefreshMcpToolsAsync();

                RefreshHeaderButtons();
            }
            // Catalog entries are re-marked so the newly added server shows as added.
            UpdateMcpCatalogAddedStatus();

            McpClientStatusText = $"Server '{server.Name}' added from catalog.";
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[MCP] Failed to add server from catalog: {ex.Message}");
            McpClientStatusText = $"Failed to add server: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task BrowseClaudeCodeBinary()
    {
        try
        {
            // The main window owns the picker. Outside a classic desktop lifetime there is no top
            // level, and the command returns without doing anything.
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Claude Code executable",
                AllowMultiple = false
            });

            // A cancelled picker yields no file, and the stored path is left unchanged.
            var file = files.FirstOrDefault();
            if (file is not null)
            {
                // The bound property, the config object and the file on disk are updated together.
                // The choice is saved immediately.
                ClaudeCodeBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.ClaudeCodeBinaryPath = ClaudeCodeBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseGeminiCliBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Gemini CLI executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                GeminiCliBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.GeminiCliBinaryPath = GeminiCliBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseOpenCodeBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select OpenCode executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                OpenCodeBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.OpenCodeBinaryPath = OpenCodeBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseAiderBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Aider executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                AiderBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.AiderBinaryPath = AiderBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseClineBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Cline executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                ClineBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.ClineBinaryPath = ClineBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseContinueBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Continue executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                ContinueBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.ContinueBinaryPath = ContinueBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseCursorAgentBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Cursor executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                CursorAgentBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.CursorAgentBinaryPath = CursorAgentBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseCodexCliBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select Codex CLI executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                CodexCliBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.CodexCliBinaryPath = CodexCliBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseOpenClawBinary()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var files = await storageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Select OpenClaw executable",
                AllowMultiple = false
            });

            var file = files.FirstOrDefault();
            if (file is not null)
            {
                OpenClawBinaryPath = file.Path.LocalPath;
                _config.AgentBackendSettings.OpenClawBinaryPath = OpenClawBinaryPath;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task BrowseWorkingDirectory()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop ? desktop.MainWindow : null);
            if (topLevel?.StorageProvider is not { } storageProvider) return;

            var folders = await storageProvider.OpenFolderPickerAsync(new global::Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Select working directory for Synenia agent",
                AllowMultiple = false
            });

            var folder = folders.FirstOrDefault();
            if (folder is not null)
            {
                // The folder's local path becomes the agent's working directory and is saved at
                // once.
                AgentWorkingDirectory = folder.Path.LocalPath;
                _config.AgentWorkingDirectory = AgentWorkingDirectory;
                _config.Save();
            }
        }
        catch { }
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        HideAiChatOverlay();
        CurrentKey = "Settings";
        CurrentView = _settingsView;
        SettingsStatusText = "Loaded settings";

        // Sync settings fields from current config
        // Suspend auto-save during sync to avoid no-op overwrites of the config file.
        _syncingFromConfig = true;
        var cfg = _config;
        SmtpHost = cfg.SmtpHost;
        SmtpPort = cfg.SmtpPort;
        SmtpUsername = cfg.SmtpUsername;
        SmtpPassword = cfg.SmtpPassword;
        SmtpFromAddress = cfg.SmtpFromAddress;
        LoadEmailAccountsFromConfig();
        SmtpUseStartTls = cfg.SmtpUseStartTls;
        // Fire-and-forget: embedding categories fill in after navigation returns.
        _ = PopulateEmbeddingsCategoryAsync(cfg.EmbeddingsProviderId);
        AzureManagedIdentityEnabled = cfg.ManagedIdentityEnabled;
        AzureManagedIdentityClientId = cfg.ManagedIdentityClientId;
        // An empty value in config keeps the field's current value instead of blanking it. The
        // same applies to each key guarded this way.
        if (!string.IsNullOrEmpty(cfg.LmStudioUrl))
            LmStudioUrl = cfg.LmStudioUrl;
        LmStudioApiKey = cfg.LmStudioApiKey;
        if (!string.IsNullOrEmpty(cfg.CustomProviderUrl))
            CustomProviderUrl = cfg.CustomProviderUrl;
        CustomProviderApiKey = cfg.CustomProviderApiKey;
        if (!string.IsNullOrEmpty(cfg.OllamaUrl))
            OllamaUrl = cfg.OllamaUrl;
        OllamaApiKey = cfg.OllamaApiKey;
        if (!string.IsNullOrEmpty(cfg.CohereApiKey))
            CohereApiKey = cfg.CohereApiKey;
        if (!string.IsNullOrEmpty(cfg.ZAiApiKey))
            ZAiApiKey = cfg.ZAiApiKey;
        if (!string.IsNullOrEmpty(cfg.SyneniaApiUrl))
            SyneniaApiUrl = cfg.SyneniaApiUrl;
        if (!string.IsNullOrEmpty(cfg.SyneniaApiKey))
            SyneniaApiKey = cfg.SyneniaApiKey;
        // Only a positive cache duration replaces the current value.
        if (cfg.SyneniaAgentClaimCacheMinutes > 0)
            SyneniaAgentClaimCacheMinutes = cfg.SyneniaAgentClaimCacheMinutes;
        if (!string.IsNullOrEmpty(cfg.OllamaUrl))
            OllamaUrl = cfg.OllamaUrl;
        OllamaApiKey = cfg.OllamaApiKey;
        var saved = cfg.EmbeddingsModel;
        SelectedEmbeddingsModel = saved;
        _syncingFromConfig = false;
        SelectedModelId = cfg.ModelId;
        if (!string.IsNullOrEmpty(cfg.ClaudeApiKey))
            ClaudeApiKey = cfg.ClaudeApiKey;
        if (!string.IsNullOrEmpty(cfg.OpenAIApiKey))
            OpenAIApiKey = cfg.OpenAIApiKey;
        if (!string.IsNullOrEmpty(cfg.GeminiApiKey))
            GeminiApiKey = cfg.GeminiApiKey;
        if (!string.IsNullOrEmpty(cfg.GroqApiKey))
            GroqApiKey = cfg.GroqApiKey;
        if (!string.IsNullOrEmpty(cfg.MistralApiKey))
            MistralApiKey = cfg.MistralApiKey;
        if (!string.IsNullOrEmpty(cfg.PerplexityApiKey))
            PerplexityApiKey = cfg.PerplexityApiKey;
        if (!string.IsNullOrEmpty(cfg.XaiApiKey))
            XaiApiKey = cfg.XaiApiKey;
        if (!string.IsNullOrEmpty(cfg.DeepSeekApiKey))
            DeepSeekApiKey = cfg.DeepSeekApiKey;
        if (!string.IsNullOrEmpty(cfg.QwenApiKey))
            QwenApiKey = cfg.QwenApiKey;
        if (!string.IsNullOrEmpty(cfg.OpenRouterApiKey))
            OpenRouterApiKey = cfg.OpenRouterApiKey;
        if (!string.IsNullOrEmpty(cfg.MoonshotApiKey))
            MoonshotApiKey = cfg.MoonshotApiKey;
        if (!string.IsNullOrEmpty(cfg.MiniMaxApiKey))
            MiniMaxApiKey = cfg.MiniMaxApiKey;
        AzureOpenAIDeploymentName = cfg.AzureOpenAIDeploymentName;
        AzureFoundryResourceName = cfg.AzureFoundryResourceName;
        if (!string.IsNullOrEmpty(cfg.AzureFoundryApiKey))
            AzureFoundryApiKey = cfg.AzureFoundryApiKey;
        AzureOpenAIUseAzureAd = cfg.AzureOpenAIUseAzureAd;

        // Check if already signed in
        _ = CheckSignInStatusAsync();

        // A tab is opened only when Settings exists as a navigation item. Otherwise the view is
        // shown without a tab.
        var isNavItem = _sidebar.NavItems.Any(item => string.Equals(item.Key, "Settings", StringComparison.Ordinal));
        // The selection becomes null when no Settings item exists.
        _sidebar.SelectedNavItem = _sidebar.NavItems.FirstOrDefault(i => i.Key == "Settings");
        if (isNavItem)
        {
            OpenOrSwitchTab("Settings");
        }

        // Allow auto-save now that UI is synced from config.
        _syncingFromConfig = false;
    }

    [RelayCommand]
    private void NavigateToSkills()
    {
        HideAiChatOverlay();
        CurrentKey = "Skills";
        CurrentView = _skillSuggestionsView;
        // The selection becomes null when the current navigation has no Skills item.
        _sidebar.SelectedNavItem = _sidebar.NavItems.FirstOrDefault(i => i.Key == "Skills");
        OpenOrSwitchTab("Skills");
    }

    [RelayCommand]
    private void NavigateToRoutines()
    {
        HideAiChatOverlay();
        CurrentKey = "Routines";
        CurrentView = _routinesManagementView;
        _sidebar.SelectedNavItem = _sidebar.NavItems.FirstOrDefault(i => i.Key == "Routines");
        OpenOrSwitchTab("Routines");
    }

    [RelayCommand]
    private void NavigateToProjects()
    {
        HideAiChatOverlay();
        CurrentKey = "Projects";
        CurrentView = _projectManagementView;
        _sidebar.SelectedNavItem = _sidebar.NavItems.FirstOrDefault(i => i.Key == "Projects");
        OpenOrSwitchTab("Projects");
    }

    [RelayCommand]
    private async void SealPdfTimestamp(FileTreeItem? item)
    {
        if (item?.FilePath is null)
            return;
        if (!File.Exists(item.FilePath))
            return;

        var key = item.FilePath;
        // At most one seal or sign operation runs per file path. A second request for the same
        // path while one is pending is dropped without feedback.
        if (_sealInProgress.Contains(key))
            return;

        try
        {
            _sealInProgress.Add(key);
            var (ok, msg) = await _sealService.SealFileAsync(item.FilePath);
            await ShowToastAsync(new ToastViewModel
            {
                Title = ok ? "Timestamp sealed" : "Seal failed",
                Body = msg,
                Variant = ok ? ToastVariant.Success : ToastVariant.Error
            });
        }
        finally
        {
            // The in-progress key is released 800 ms after completion rather than at once.
            // Repeated clicks that land just after a seal finishes are therefore still ignored.
            // The delay runs off the UI thread so this method can return.
            _ = Task.Run(async () =>
            {
                await Task.Delay(800);
                _sealInProgress.Remove(key);
            });
        }
    }

    [RelayCommand]
    private async void SealPdfQesOnDemand(FileTreeItem? item)
    {
        if (item?.FilePath is null)
            return;
        if (!File.Exists(item.FilePath))
            return;

        // The signing profile is checked before the in-progress guard, so a missing profile always
        // shows the warning, even while another operation on the file is pending.
        if (!_signService.HasSigningProfile())
        {
            await ShowToastAsync(new ToastViewModel
            {
                Title = "QES not configured",
                Body = "Configure a QES signing credential and CSC endpoint in Settings.",
                Variant = ToastVariant.Warning
            });
            return;
        }

        var key = item.FilePath;
        if (_sealInProgress.Contains(key))
            return;

        try
        {
            _sealInProgress.Add(key);

            var result = await _signService.SignFileAsync(item.FilePath, new SigningRequest
            {
                UseQes = true,
                UseMabLta = false,
            });

            await ShowToastAsync(new ToastViewModel
            {
                Title = result.Success ? "QES applied" : "QES failed",
                Body = result.Message,
                Variant = result.Success ? ToastVariant.Success : ToastVariant.Error
            });
        }
        catch (Exception ex)
        {
            await ShowToastAsync(new ToastViewModel
            {
                Title = "QES failed",
                Body = ex.Message,
                Variant = ToastVariant.Error
            });
        }
        finally
        {
            // Same delayed release as the timestamp seal, so the three seal commands share one
            // per-path guard.
            _ = Task.Run(async () =>
            {
                await Task.Delay(800);
                _sealInProgress.Remove(key);
            });
        }
    }

    [RelayCommand]
    private async void SealPdfQesMab(FileTreeItem? item)
    {
        if (item?.FilePath is null)
            return;
        if (!File.Exists(item.FilePath))
            return;

        if (!_signService.HasSigningProfile())
        {
            await ShowToastAsync(new ToastViewModel
            {
                Title = "QES not configured",
                Body = "Configure a QES signing credential and CSC endpoint in Settings.",
                Variant = ToastVariant.Warning
            });
            return;
        }

        var key = item.FilePath;
        if (_sealInProgress.Contains(key))
            return;

        // This runs after the in-progress check, so a pending operation on the same file
        // suppresses this warning.
        if (!_config.HasAzureBlobArchiveConfigured)
        {
            await ShowToastAsync(new ToastViewModel
            {
                Title = "MAB-LTA not configured",
                Body = "Azure Blob Storage is required for MAB-LTA. Configure it in Settings.",
                Variant = ToastVariant.Warning
            });
            return;
        }

        try
        {
            _sealInProgress.Add(key);

            var result = await _signService.SignFileAsync(item.FilePath, new SigningRequest
            {
                UseQes = true,
                UseMabLta = true,
            });

            await ShowToastAsync(new ToastViewModel
            {
                Title = result.Success ? "QES + MAB-LTA applied" : "QES + MAB-LTA failed",
                Body = result.Message,
                Variant = result.Success ? ToastVariant.Success : ToastVariant.Error
            });
        }
        catch (Exception ex)
        {
            await ShowToastAsync(new ToastViewModel
            {
                Title = "QES + MAB-LTA failed",
                Body = ex.Message,
                Variant = ToastVariant.Error
            });
        }
        finally
        {
            _ = Task.Run(async () =>
            {
                await Task.Delay(800);
                _sealInProgress.Remove(key);
            });
        }
    }

    [RelayCommand]
    private async void OpenFolderSealPicker(FileTreeItem? folder)
    {
        // A null item, a file, or a folder that no longer exists is ignored.
        if (folder is null || !folder.IsFolder || !Directory.Exists(folder.FilePath!))
            return;

        // Count PDFs, leaving out signed and original copies
        var allPdfs = Directory.GetFiles(folder.FilePath!, "*.pdf")
            .Where(f => !f.EndsWith(".signed.pdf", StringComparison.OrdinalIgnoreCase)
                     && !f.EndsWith(".original.pdf", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var pdfCount = allPdfs.Count;

        // An empty folder gives a notice instead of an empty picker.
        if (pdfCount == 0)
        {
            await ShowToastAsync(new ToastViewModel
            {
                Title = "No PDFs",
                Body = "This folder contains no PDF files.",
                Variant = ToastVariant.Information
            });
            return;
        }

        // Check which PDFs are already stamped
        var stampedCount = 0;
        foreach (var pdf in allPdfs)
        {
            try
            {
                // A file whose stamp check throws is counted as not stamped, so one unreadable
                // file does not abort the picker.
                if (_ots.IsStamped(pdf))
                    stampedCount++;
            }
            catch { }
        }

        // Show the seal picker with already-stamped awareness
        var vm = new SealPickerViewModel(
            folder.FilePath!,
            pdfCount,
            qesAvailable: _signService.HasSigningProfile(),
            mabAvailable: _config.HasAzureBlobArchiveConfigured,
            stampedCount);

        SealPickerViewModel = vm;
    }
#endif
}
