namespace Synenia.App.Core.Models.Mcp;

/// <summary>Connection state of an external MCP server.</summary>
public enum McpClientConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Error,
}

/// <summary>One configured MCP server as shown in the client list.</summary>
public class McpClientServerStatus
{
    public string Name { get; set; } = "";
    public string Transport { get; set; } = "stdio";
    public McpClientConnectionStatus Status { get; set; }
    public int ToolCount { get; set; }
    public string? ErrorMessage { get; set; }
}
