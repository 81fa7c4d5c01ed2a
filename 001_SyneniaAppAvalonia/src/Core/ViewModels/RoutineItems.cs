using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.Engine.Routines;

namespace Synenia.App.Core.ViewModels;

/// <summary>A routine row in the status list.</summary>
public sealed record RoutineStatusItem(RoutineDefinition Task, bool IsRunning, string SkillDisplayName, string ScopeDisplay,
    string RunViaDisplay, string TriggerDisplay, int TotalRunCount, int FailedRunCount, string NextRunDisplay);

/// <summary>A row of a routine's run history.</summary>
public sealed record RoutineRunItem(RoutineRunRecord Run, string StartedAtDisplay, string StatusDisplay, string DurationDisplay);

/// <summary>A reference link shown with a run.</summary>
public sealed record RoutineReference(string Url, string Title);

/// <summary>A credential a routine asks for.</summary>
public partial class RoutineCredentialField : ObservableObject
{
    public string Label { get; init; } = "";
    public string? Hint { get; init; }
    public string CredentialKey { get; init; } = "";
    [ObservableProperty] private string _value = "";
}
