namespace Synenia.App.Core.Models;

/// <summary>A database bridge connection that a local agent serves.</summary>
public sealed class BridgeConnection
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public bool ReadOnly { get; set; } = true;
    public string ClientId { get; set; } = "";
    public int TotalQueries { get; set; }
    public int FailedQueries { get; set; }
}

/// <summary>One query that went through a bridge connection.</summary>
public sealed record BridgeQueryLog(DateTime Timestamp, string QueryType, string? ErrorMessage, long ExecutionTimeMs, int? ResultRows);
