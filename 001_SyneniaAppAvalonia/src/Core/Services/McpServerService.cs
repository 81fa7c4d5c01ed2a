using Synenia.App.Core.Models.Mcp;

namespace Synenia.App.Core.Services;

/// <summary>The app's own MCP server on localhost, offering its tools to other agents.</summary>
public class McpServerService : IDisposable
{
    private readonly ConfigurationService _config;

    public McpServerService(ConfigurationService config) => _config = config;

    public bool IsRunning { get; private set; }

    public int Port => _config.McpServerPort;

    public IReadOnlyList<McpToolDefinition> GetToolDefinitions() => throw new NotImplementedException();

    public Task StartAsync() => throw new NotImplementedException();

    public void Stop() => IsRunning = false;

    public void Dispose() => Stop();
}
