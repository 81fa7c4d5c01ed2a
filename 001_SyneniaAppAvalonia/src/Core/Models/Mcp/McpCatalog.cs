namespace Synenia.App.Core.Models.Mcp;

/// <summary>A server listed in the MCP catalog.</summary>
public class McpCatalogServer
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>A category of the MCP catalog.</summary>
public class McpCatalogCategory
{
    public string Name { get; set; } = "";
}

/// <summary>Answer of resolving a catalog server into runnable configurations.</summary>
public class McpResolveResponse
{
    public bool Resolved { get; set; }
    public string? Error { get; set; }
    public List<McpResolvedServer> Servers { get; set; } = new();
}

/// <summary>One runnable configuration of a resolved catalog server.</summary>
public class McpResolvedServer
{
    public string? Name { get; set; }
    public string Transport { get; set; } = "stdio";
    public string? Command { get; set; }
    public string? Runtime { get; set; }
    public string[]? Args { get; set; }
    public Dictionary<string, string>? Env { get; set; }
    public string? Url { get; set; }
}
