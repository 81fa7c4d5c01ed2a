/*
 * Keeps named MCP server entries, plus a live client and a status for each connected server. The
 * entries are read once from a JSON file in the storage folder and written back after each add or
 * remove. Connecting a name always disconnects it first, so a name has at most one client.
 * Statuses and clients sit in concurrent dictionaries because ConnectAllAsync and
 * DisconnectAllAsync run the per-server work at the same time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ModelContextProtocol.Client;
using Synenia.App.Core.Models.Mcp;

namespace Synenia.App.Core.Services;

/// <summary>Keeps the list of external MCP servers (mcp_servers.json in the data folder) and their connections.</summary>
public class McpClientService : IAsyncDisposable
{
    private readonly string _file;
    private readonly Dictionary<string, McpClientServerEntry> _entries;
    private readonly ConcurrentDictionary<string, McpClientServerStatus> _statuses = new();
    private readonly ConcurrentDictionary<string, McpClient> _clients = new();

    public McpClientService(ConfigurationService config)
    {
        _file = Path.Combine(config.StoragePath, "mcp_servers.json");
        _entries = File.Exists(_file)
            ? JsonSerializer.Deserialize<Dictionary<string, McpClientServerEntry>>(File.ReadAllText(_file)) ?? new()
            : new();
    }

    public IReadOnlyDictionary<string, McpClientServerEntry> GetConfigEntries() => _entries;

    /// <summary>
    /// An entry with no stored status (disabled, never connected, or disconnected) gets a new
    /// status holding only its name and transport, so the list has one item per entry.
    /// </summary>
    public List<McpClientServerStatus> GetServerStatuses() => _entries.Select(kv => _statuses.TryGetValue(kv.Key, out var s)
        ? s
        : new McpClientServerStatus { Name = kv.Key, Transport = kv.Value.Transport }).ToList();

    public async Task AddServerAsync(string name, McpClientServerEntry entry)
    {
        _entries[name] = entry;
        Save();
        if (entry.Enabled) await ConnectServerAsync(name);
    }

    public async Task RemoveServerAsync(string name)
    {
        await DisconnectServerAsync(name);
        // The disconnect always runs, but the file is rewritten only when the name existed.
        if (_entries.Remove(name)) Save();
    }

    public Task ConnectAllAsync() => Task.WhenAll(_entries.Where(kv => kv.Value.Enabled).Select(kv => ConnectServerAsync(kv.Key)));

    /// <summary>(Re)connects one server: stdio starts its command as a child process, http talks to its URL.</summary>
    public async Task ConnectServerAsync(string name)
    {
        await DisconnectServerAsync(name);
        if (!_entries.TryGetValue(name, out var entry)) return;
        // The status is stored before the transport starts, so GetServerStatuses shows Connecting
        // while the client is being created.
        var status = _statuses[name] = new McpClientServerStatus
        {
            Name = name, Transport = entry.Transport, Status = McpClientConnectionStatus.Connecting,
        };
        try
        {
            // Any transport other than "http" (compared ignoring case) is treated as stdio; a
            // missing Url makes the Uri constructor throw, and that ends in the Error status
            // below.
            IClientTransport transport = string.Equals(entry.Transport, "http", StringComparison.OrdinalIgnoreCase)
                ? new HttpClientTransport(new HttpClientTransportOptions { Name = name, Endpoint = new Uri(entry.Url!) })
                : new StdioClientTransport(new StdioClientTransportOptions
                {
                    Name = name,
                    Command = entry.Command!,
                    Arguments = entry.Args ?? [],
                    WorkingDirectory = entry.WorkingDirectory,
                    EnvironmentVariables = entry.Env?.ToDictionary(kv => kv.Key, kv => (string?)kv.Value),
                });
            var client = _clients[name] = await McpClient.CreateAsync(transport);
            status.ToolCount = (await client.ListToolsAsync()).Count;
            status.Status = McpClientConnectionStatus.Connected;
        }
        catch (Exception ex)
        {
            // The failure is not rethrown; its message stays on the status for display.
            status.Status = McpClientConnectionStatus.Error;
            status.ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The keys are copied first because each DisconnectServerAsync removes its entry from
    /// _statuses during the enumeration.
    /// </summary>
    public Task DisconnectAllAsync() => Task.WhenAll(_statuses.Keys.ToList().Select(DisconnectServerAsync));

    private async Task DisconnectServerAsync(string name)
    {
        _statuses.TryRemove(name, out _);
        if (_clients.TryRemove(name, out var client)) await client.DisposeAsync();
    }

    public async ValueTask DisposeAsync() => await DisconnectAllAsync();

    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
}
