namespace Synenia.App.Core.Services.Knowledge;

/// <summary>Progress of an indexing run: the current stage and its percentage.</summary>
public sealed record IndexProgress(string Stage, int Percent);

/// <summary>State of the indexing service.</summary>
public enum IndexStatus
{
    Idle,
    Running,
    Completed,
    Failed
}
