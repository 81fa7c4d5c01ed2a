namespace Synenia.App.Core.Models.Mcp;

/// <summary>A configured external MCP server: a stdio child process or an HTTP endpoint.</summary>
public class McpClientServerEntry
{
    public bool Enabled { get; set; } = true;
    public string Transport { get; set; } = "stdio";
    public string? Command { get; set; }
    public string[]? Args { get; set; }
    public string? WorkingDirectory { get; set; }
    public Dictionary<string, string>? Env { get; set; }
    public string? Url { get; set; }
}
