using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Vault;

namespace Synenia.App.Core.ViewModels;

/// <summary>
/// Settings panel that connects other agents to this app: one card per agent whose MCP config file is known, with the
/// "synenia" entry (the stdio bridge synenia-mcp-stdio pointed at the app's client config) to copy or write into that file.
/// </summary>
public partial class AgentBridgeViewModel : ObservableObject
{
    public const string EntryName = "synenia";

    private readonly ConfigurationService _config;
    private readonly VaultLifecycleService _vault;
    private readonly string _home;

    public AgentBridgeViewModel(ConfigurationService config, VaultLifecycleService vault, string? home = null)
    {
        _config = config;
        _vault = vault;
        _home = home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Refresh();
    }

    public ObservableCollection<AgentBridgeCard> Cards { get; } = new();

    /// <summary>Rebuilds the cards, so each shows whether its config file holds the entry now.</summary>
    [RelayCommand]
    private void Refresh()
    {
        var claudeDesktop = OperatingSystem.IsWindows() ? Path.Combine(_home, "AppData", "Roaming", "Claude")
            : OperatingSystem.IsMacOS() ? Path.Combine(_home, "Library", "Application Support", "Claude")
            : Path.Combine(_home, ".config", "Claude");
        Cards.Clear();
        Cards.Add(new AgentBridgeCard(this, "Claude Desktop", "RobotOutline", Path.Combine(claudeDesktop, "claude_desktop_config.json")));
        Cards.Add(new AgentBridgeCard(this, "Claude Code", "Console", Path.Combine(_home, ".claude.json")));
        Cards.Add(new AgentBridgeCard(this, "Cursor", "CursorDefaultOutline", Path.Combine(_home, ".cursor", "mcp.json")));
        Cards.Add(new AgentBridgeCard(this, "Windsurf", "Waves", Path.Combine(_home, ".codeium", "windsurf", "mcp_config.json")));
        Cards.Add(new AgentBridgeCard(this, "Gemini CLI", "Google", Path.Combine(_home, ".gemini", "settings.json")));
    }

    /// <summary>The entry the other agent runs: the stdio bridge with the client config the app's MCP server writes.</summary>
    public JsonObject Entry()
    {
        var folder = _config.GetSetting("Mcp:ClientConfigDir") ?? Path.Combine(_home, ".synenia", "mcp");
        var vaultId = _vault.IsOpen ? Path.GetFileName(_vault.CurrentVaultFolder) : "default";
        return new JsonObject
        {
            ["command"] = "synenia-mcp-stdio",
            ["args"] = new JsonArray("--config", Path.Combine(folder, vaultId + ".json")),
        };
    }
}

/// <summary>One other agent's MCP config file and whether the app's entry is in it.</summary>
public partial class AgentBridgeCard : ObservableObject
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    private readonly AgentBridgeViewModel _owner;

    public AgentBridgeCard(AgentBridgeViewModel owner, string displayName, string icon, string configFilePath)
    {
        _owner = owner;
        DisplayName = displayName;
        Icon = icon;
        ConfigFilePath = configFilePath;
        Snippet = new JsonObject { ["mcpServers"] = new JsonObject { [AgentBridgeViewModel.EntryName] = owner.Entry() } }.ToJsonString(Indented);
        try { _syneniaEntryPresent = ReadConfig(ConfigFilePath)?["mcpServers"]?[AgentBridgeViewModel.EntryName] is not null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { _statusMessage = ex.Message; }
    }

    public string DisplayName { get; }
    public string Icon { get; }
    public string ConfigFilePath { get; }
    public string Snippet { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInstall))]
    private bool _syneniaEntryPresent;

    [ObservableProperty] private string _statusMessage = "";

    public bool CanInstall => !SyneniaEntryPresent;

    public bool CanOpenConfig => File.Exists(ConfigFilePath);

    [RelayCommand]
    private async Task Copy()
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window?.Clipboard is not { } clipboard) return;
        await clipboard.SetTextAsync(Snippet);
        StatusMessage = L.GetString("AgentBridge_Card_Copied");
    }

    /// <summary>Adds the entry under "mcpServers" in the config file, keeping everything else in it.</summary>
    [RelayCommand]
    private void Install()
    {
        try
        {
            AddServerEntry(ConfigFilePath, AgentBridgeViewModel.EntryName, _owner.Entry());
            SyneniaEntryPresent = true;
            OnPropertyChanged(nameof(CanOpenConfig));
            StatusMessage = L.GetString("AgentBridge_Card_Installed", ConfigFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            StatusMessage = L.GetString("AgentBridge_Card_InstallFailed", ex.Message);
        }
    }

    /// <summary>Shows the config file's folder in the system file manager.</summary>
    [RelayCommand]
    private void OpenConfig()
    {
        try
        {
            var opener = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
            Process.Start(new ProcessStartInfo(opener) { ArgumentList = { Path.GetDirectoryName(ConfigFilePath)! }, UseShellExecute = false });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusMessage = ex.Message;
        }
    }

    /// <summary>Puts the entry under "mcpServers" in an MCP config file, keeping everything else in it.</summary>
    public static void AddServerEntry(string configFile, string name, JsonNode entry)
    {
        var root = ReadConfig(configFile) ?? new JsonObject();
        if (root["mcpServers"] is not JsonObject servers)
            root["mcpServers"] = servers = new JsonObject();
        servers[name] = entry;
        Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
        File.WriteAllText(configFile, root.ToJsonString(Indented));
    }

    private static JsonObject? ReadConfig(string file) => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject : null;
}
