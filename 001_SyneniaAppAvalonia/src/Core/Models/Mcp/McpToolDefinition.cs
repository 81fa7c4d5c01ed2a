namespace Synenia.App.Core.Models.Mcp;

/// <summary>A tool the app's MCP server offers.</summary>
public sealed record McpToolDefinition(string Name, string Description);
