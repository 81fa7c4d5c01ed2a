namespace Synenia.App.Core.Models.Mcp;

/// <summary>A tool the app's MCP server offers; each parameter is a required string argument.</summary>
public sealed record McpToolDefinition(string Name, string Description, params string[] Parameters);
