/*
 * Manages bridge connections, kept as one JSON list under the "Bridge:Connections" setting, and
 * the local agent processes started for them. Each new connection gets a GUID client id and two
 * random keys, and Save rewrites the whole list after any change. Starting an agent picks a free
 * loopback port, writes a per-connection config naming that port and a log file under
 * <storage>/bridge, and records the process and port in _agents by client id. Tests call the agent
 * over HTTP on that port. The query-log view reads the agent's log file and saves the resulting
 * counts with the list.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Bridge connections page: the connections, their local agents and query logs.</summary>
public partial class BridgeConnectionsViewModel : ObservableObject
{
    private const string SettingKey = "Bridge:Connections";
    /// <summary>The local agent program (an executable, or a .dll run with dotnet).</summary>
    private const string AgentPathKey = "Bridge:AgentPath";
    /// <summary>Where downloaded configs go; the user's Downloads folder when unset.</summary>
    private const string DownloadFolderKey = "Bridge:DownloadFolder";
    /// <summary>
    /// Shared by all tests; the 10-second timeout bounds each request to an agent.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly ConfigurationService _config;
    /// <summary>
    /// Keyed by ClientId and held only in memory. After the app restarts, Initialize therefore
    /// shows every connection as stopped until its agent is started again.
    /// </summary>
    private readonly Dictionary<string, (Process Process, int Port)> _agents = new();

    public BridgeConnectionsViewModel(ConfigurationService config)
    {
        _config = config;
        // On app exit every registered agent is killed. Kill(true) also ends the agent's child
        // processes.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { foreach (var agent in _agents.Values) agent.Process.Kill(true); };
    }

    public ObservableCollection<BridgeConnection> Connections { get; } = new();
    public ObservableCollection<BridgeQueryLog> QueryLogs { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isDialogOpen;
    [ObservableProperty] private BridgeConnection? _editingConnection;
    [ObservableProperty] private string _dialogName = "";
    [ObservableProperty] private string _dialogDescription = "";
    [ObservableProperty] private bool _dialogReadOnly = true;
    [ObservableProperty] private bool _dialogIsActive = true;
    [ObservableProperty] private bool _isQueryLogsOpen;
    [ObservableProperty] private string? _detailsText;

    /// <summary>
    /// Creates the folder if it is missing and returns its full path, so callers can write into it
    /// directly.
    /// </summary>
    private string BridgeFolder => Directory.CreateDirectory(Path.Combine(_config.StoragePath, "bridge")).FullName;
    /// <summary>
    /// &lt;storage&gt;/bridge/&lt;clientId&gt;.log is the same path written into the agent's
    /// config, so the agent writes where ReadQueryLogs reads.
    /// </summary>
    private string LogFile(BridgeConnection c) => Path.Combine(BridgeFolder, c.ClientId + ".log");

    [RelayCommand]
    private Task Initialize()
    {
        IsLoading = true;
        Connections.Clear();
        var json = _config.GetSetting(SettingKey);
        if (!string.IsNullOrWhiteSpace(json))
            foreach (var connection in JsonConvert.DeserializeObject<List<BridgeConnection>>(json) ?? new())
            {
                // Status comes from the agents of this session, not from the value stored in the
                // setting.
                connection.AgentStatus = L.GetString(_agents.ContainsKey(connection.ClientId) ? "Bridge_Connected" : "Bridge_Stopped");
                Connections.Add(connection);
            }
        IsLoading = false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void DeleteConnection(BridgeConnection connection)
    {
        StopAgentForConnection(connection);
        // The agent is stopped before the entry goes, so its process does not outlive the
        // connection.
        Connections.Remove(connection);
        Save();
    }

    private void Save() => _config.UpdateSetting(SettingKey, JsonConvert.SerializeObject(Connections.ToList()));

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters.
    /// </summary>
    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    [RelayCommand]
    private void OpenCreateDialog()
    {
        EditingConnection = null;
        DialogName = DialogDescription = "";
        // New connections default to read-only and active.
        DialogReadOnly = DialogIsActive = true;
        IsDialogOpen = true;
    }

    [RelayCommand]
    private Task OpenEditDialog(BridgeConnection connection)
    {
        EditingConnection = connection;
        DialogName = connection.Name;
        DialogDescription = connection.Description ?? "";
        DialogReadOnly = connection.ReadOnly;
        DialogIsActive = connection.IsActive;
        IsDialogOpen = true;
        return Task.CompletedTask;
    }

    [RelayCommand] private void CloseDialog() => IsDialogOpen = false;

    /// <summary>Saves the dialog: edits the open connection, or creates one with a new client id and keys.</summary>
    [RelayCommand]
    private void SaveConnection()
    {
        // A blank name does nothing, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(DialogName)) return;
        var connection = EditingConnection;
        if (connection is null)
        {
            // A new entry is added to the list first. The field assignments below then serve both
            // the create and the edit path.
            connection = new BridgeConnection { ClientId = Guid.NewGuid().ToString(), ApiKey = NewKey(), SecretKey = NewKey(), AgentStatus = L.GetString("Bridge_Stopped") };
            Connections.Add(connection);
        }
        connection.Name = DialogName.Trim();
        connection.Description = string.IsNullOrWhiteSpace(DialogDescription) ? null : DialogDescription.Trim();
        connection.ReadOnly = DialogReadOnly;
        connection.IsActive = DialogIsActive;
        Save();
        IsDialogOpen = false;
    }

    /// <summary>
    /// The anonymous type's property names become the JSON keys. Without a port, as in
    /// DownloadConfig, Port and LogFile are written as null. With a port, the agent learns both
    /// where to listen and where to log.
    /// </summary>
    private string ConfigJson(BridgeConnection c, int? port = null) => JsonConvert.SerializeObject(new
    {
        c.Name, c.ClientId, c.ApiKey, c.SecretKey, c.ReadOnly,
        Port = port, LogFile = port is null ? null : LogFile(c),
    }, Formatting.Indented);

    /// <summary>Starts the local agent program for the connection with a config naming a free port and its log file,
    /// and waits until it listens.</summary>
    [RelayCommand]
    private async Task OpenAgentConfigForConnection(BridgeConnection connection)
    {
        // One agent per connection; starting it again while it runs does nothing.
        if (_agents.ContainsKey(connection.ClientId)) return;
        var agent = _config.GetSetting(AgentPathKey);
        if (string.IsNullOrWhiteSpace(agent) || !File.Exists(agent))
        {
            StatusMessage = $"Bridge-Agent nicht gefunden ({AgentPathKey}: {agent})";
            return;
        }
        // Port 0 asks the OS for a free loopback port. The listener is stopped at once to release
        // the port for the agent.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var configFile = Path.Combine(BridgeFolder, connection.ClientId + ".json");
        // The config is written before the agent starts, because the agent is given it through
        // --config.
        await File.WriteAllTextAsync(configFile, ConfigJson(connection, port));
        var start = agent.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("dotnet") { ArgumentList = { agent } }
            : new ProcessStartInfo(agent);
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(configFile);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        var process = Process.Start(start)!;
        // Registered before the wait, so Stop and app exit can reach the process while it starts
        // up.
        _agents[connection.ClientId] = (process, port);
        // Polls up to 100 times, waiting 100 ms after each refused connect, which is roughly 10
        // seconds. It stops at the first accepted connection or as soon as the process exits.
        for (var i = 0; i < 100 && !process.HasExited; i++)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) { await Task.Delay(100); }
        }
        // An exited agent is unregistered so a later start can try again. A process still running
        // counts as connected.
        if (process.HasExited) _agents.Remove(connection.ClientId);
        connection.AgentStatus = L.GetString(process.HasExited ? "Bridge_Failed" : "Bridge_Connected");
    }

    [RelayCommand]
    private void StopAgentForConnection(BridgeConnection connection)
    {
        // Remove returns false when no agent runs for this client id, so there is nothing to kill.
        if (!_agents.Remove(connection.ClientId, out var agent)) return;
        agent.Process.Kill(true);
        // Waits until the process is gone before the status changes and before DeleteConnection
        // removes the entry.
        agent.Process.WaitForExit();
        connection.AgentStatus = L.GetString("Bridge_Stopped");
    }

    /// <summary>Asks the running agent to answer its test with the connection's client id and key.</summary>
    [RelayCommand]
    private async Task TestConnection(BridgeConnection connection)
    {
        // Without a running agent there is no port to call, so only a status message is shown.
        if (!_agents.TryGetValue(connection.ClientId, out var agent))
        {
            StatusMessage = $"{connection.Name}: {L.GetString("Bridge_LocalAgent")} - {L.GetString("Bridge_Stopped")}";
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{agent.Port}/test");
            // The agent receives the client id and API key as headers. The secret key is not sent
            // with the test.
            request.Headers.Add("X-Client-Id", connection.ClientId);
            request.Headers.Add("X-Api-Key", connection.ApiKey);
            using var response = await Http.SendAsync(request);
            // The body is read into an {ok, error} shape whatever the HTTP status is. A missing
            // "ok" reads as false.
            var answer = JsonConvert.DeserializeAnonymousType(await response.Content.ReadAsStringAsync(), new { ok = false, error = (string?)null });
            StatusMessage = $"{connection.Name}: " + (answer?.ok == true ? L.GetString("Bridge_Connected") : $"{L.GetString("Bridge_Failed")}: {answer?.error}");
        }
        catch (Exception ex)
        {
            StatusMessage = $"{connection.Name}: {L.GetString("Bridge_Failed")}: {ex.Message}";
        }
        // Logs and counts are reloaded after every test, whatever its outcome.
        ReadQueryLogs(connection);
    }

    /// <summary>Writes the connection's config (client id and keys) as a file into the download folder.</summary>
    [RelayCommand]
    private async Task DownloadConfig(BridgeConnection connection)
    {
        var folder = _config.GetSetting(DownloadFolderKey);
        if (string.IsNullOrWhiteSpace(folder))
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(folder);
        // Named bridge-<clientId>.json, so downloading again overwrites the earlier file. The full
        // path is shown as the status.
        var file = Path.Combine(folder, $"bridge-{connection.ClientId}.json");
        await File.WriteAllTextAsync(file, ConfigJson(connection));
        StatusMessage = file;
    }

    [RelayCommand]
    private Task ShowDetails(BridgeConnection connection)
    {
        DetailsText = $"{connection.Name}\nClient ID: {connection.ClientId}\n{L.GetString("Bridge_ReadOnly")}: {connection.ReadOnly}\n"
            + $"{L.GetString("Bridge_TotalQueries")}: {connection.TotalQueries}\n{L.GetString("Bridge_FailedQueries")}: {connection.FailedQueries}\n"
            + $"{L.GetString("Bridge_LocalAgent")}: {connection.AgentStatus}";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task ShowQueryLogs(BridgeConnection connection)
    {
        ReadQueryLogs(connection);
        IsQueryLogsOpen = true;
        return Task.CompletedTask;
    }

    [RelayCommand] private void CloseQueryLogs() => IsQueryLogsOpen = false;

    /// <summary>Loads the agent's log lines for the connection (newest first) and counts them into its statistics.</summary>
    private void ReadQueryLogs(BridgeConnection connection)
    {
        QueryLogs.Clear();
        var file = LogFile(connection);
        // Each non-empty line of the agent's log is parsed as one JSON object. A missing file
        // gives an empty list and zero counts.
        var logs = File.Exists(file)
            ? File.ReadAllLines(file).Where(l => l.Length > 0).Select(l => JsonConvert.DeserializeObject<BridgeQueryLog>(l)!).ToList()
            : new List<BridgeQueryLog>();
        // Newest first by Timestamp.
        foreach (var log in logs.OrderByDescending(l => l.Timestamp))
            QueryLogs.Add(log);
        connection.TotalQueries = logs.Count;
        // Counts cover the whole file. An entry counts as failed when it has an ErrorMessage.
        connection.FailedQueries = logs.Count(l => l.ErrorMessage is not null);
        // Saved so that the counts persist with the connection list.
        Save();
    }

    [RelayCommand]
    private Task RegenerateKeys(BridgeConnection connection)
    {
        // Only the saved list changes here. The config file of an agent already running is not
        // rewritten by this method.
        connection.ApiKey = NewKey();
        connection.SecretKey = NewKey();
        Save();
        StatusMessage = $"{connection.Name}: {L.GetString("Bridge_RegenerateKeys")}";
        return Task.CompletedTask;
    }
}
