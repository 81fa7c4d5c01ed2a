using System.Text.Json;
using Synenia.App.Core.Models.Mcp;

namespace Synenia.App.Core.Services;

/// <summary>Keeps the list of external MCP servers (mcp-servers.json in the data folder) and their connections.</summary>
public class McpClientService : IAsyncDisposable
{
    private readonly string _file;
    private readonly Dictionary<string, McpClientServerEntry> _entries;
    private readonly Dictionary<string, McpClientServerStatus> _statuses = new();

    public McpClientService(ConfigurationService config)
    {
        _file = Path.Combine(config.StoragePath, "mcp-servers.json");
        _entries = File.Exists(_file)
            ? JsonSerializer.Deserialize<Dictionary<string, McpClientServerEntry>>(File.ReadAllText(_file)) ?? new()
            : new();
    }

    public IReadOnlyDictionary<string, McpClientServerEntry> GetConfigEntries() => _entries;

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
        if (_entries.Remove(name)) Save();
    }

    public Task ConnectAllAsync() => Task.WhenAll(_entries.Where(kv => kv.Value.Enabled).Select(kv => ConnectServerAsync(kv.Key)));

    public Task ConnectServerAsync(string name) => throw new NotImplementedException();

    public Task DisconnectAllAsync() => Task.WhenAll(_statuses.Keys.ToList().Select(DisconnectServerAsync));

    private Task DisconnectServerAsync(string name)
    {
        _statuses.Remove(name);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await DisconnectAllAsync();

    private void Save() => File.WriteAllText(_file, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
}
