using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>A routine as the engine defines it.</summary>
public sealed record RoutineTask(string Id, string Name);

/// <summary>One run of a routine.</summary>
public sealed record RoutineRun(string Status, string Trigger, string RunVia);

/// <summary>A routine row in the status list.</summary>
public sealed record RoutineStatusItem(RoutineTask Task, bool IsRunning, string SkillDisplayName, string ScopeDisplay,
    string RunViaDisplay, string TriggerDisplay, int TotalRunCount, int FailedRunCount, string NextRunDisplay);

/// <summary>A row of a routine's run history.</summary>
public sealed record RoutineRunItem(RoutineRun Run, string StartedAtDisplay, string StatusDisplay, string DurationDisplay);

/// <summary>One agent trace step of a run.</summary>
public sealed record RoutineTraceStep(string Type, string? ToolName, string? Thought, string? ArgumentsJson, string? Observation, string? FinalAnswer);

/// <summary>A reference link shown with a run.</summary>
public sealed record RoutineReference(string Url, string Title);

/// <summary>A routine offered by the catalog.</summary>
public sealed record RoutineCatalogItem(string Name, string Version, string Description, string SourceLabel);

/// <summary>A credential a routine asks for.</summary>
public partial class RoutineCredentialField : ObservableObject
{
    public string Label { get; init; } = "";
    public string? Hint { get; init; }
    public string CredentialKey { get; init; } = "";
    [ObservableProperty] private string _value = "";
}
