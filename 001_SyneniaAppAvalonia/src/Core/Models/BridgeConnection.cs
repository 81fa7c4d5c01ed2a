using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace Synenia.App.Core.Models;

/// <summary>A database bridge connection that a local agent serves.</summary>
public sealed partial class BridgeConnection : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _description;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private bool _readOnly = true;
    [ObservableProperty] private string _clientId = "";
    /// <summary>The keys the local agent checks; written to the downloaded config.</summary>
    public string ApiKey { get; set; } = "";
    public string SecretKey { get; set; } = "";
    [ObservableProperty] private int _totalQueries;
    [ObservableProperty] private int _failedQueries;
    /// <summary>Local agent state shown on the card: running or stopped (not stored).</summary>
    [ObservableProperty] [property: JsonIgnore] private string? _agentStatus;
}

/// <summary>One query that went through a bridge connection.</summary>
public sealed record BridgeQueryLog(DateTime Timestamp, string QueryType, string? ErrorMessage, long ExecutionTimeMs, int? ResultRows);
