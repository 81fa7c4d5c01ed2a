namespace Synenia.Engine.Routines;

/// <summary>A routine the engine can run: its catalog data, the steps a run goes through and what triggers it
/// ("manual", or a graph event such as "graph.entity.created").</summary>
public sealed record RoutineDefinition(string Id, string Name, string Version, string Description, string SourceLabel, List<RoutineStepDefinition> Steps, string Trigger = "manual");

/// <summary>One step of a routine: a tool with its arguments ("{workspace}" stands for the open project folder) and why it runs.</summary>
public sealed record RoutineStepDefinition(string Tool, string Thought, Dictionary<string, string> Args);

/// <summary>One recorded run of a routine with its agent trace.</summary>
public sealed class RoutineRunRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string RoutineId { get; set; } = "";
    public string Status { get; set; } = "running";
    public string Trigger { get; set; } = "manual";
    public string RunVia { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public List<RoutineTraceStep> Steps { get; set; } = new();
}

/// <summary>One agent trace step of a run: an action with its tool call and observation, or the final answer.</summary>
public sealed record RoutineTraceStep(string Type, string? ToolName, string? Thought, string? ArgumentsJson, string? Observation, string? FinalAnswer);
