using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Abstractions;
using Synenia.Engine.Ide;
using Synenia.Engine.Routines;

namespace Synenia.App.Core.ViewModels;

/// <summary>Routines page: routine status, run history with the latest run's trace, catalog and the IDEs a run can open.</summary>
public partial class RoutinesViewModel : ObservableObject
{
    private readonly RoutineEngine _engine;

    public RoutinesViewModel(RoutineEngine engine, IDispatcherService dispatcher)
    {
        _engine = engine;
        foreach (var ide in IdeDetector.Detect())
            DetectedIdes.Add(ide);
        engine.RunsChanged += () => dispatcher.RunOnUI(() =>
        {
            Refresh();
            if (_engine.Runs.LastOrDefault() is { } last)
                StatusBanner = $"{Catalog.FirstOrDefault(r => r.Id == last.RoutineId)?.Name ?? last.RoutineId}: {last.Status} ({last.RunVia})";
        });
        Refresh();
    }

    [ObservableProperty] private string _statusBanner = "";

    public ObservableCollection<RoutineStatusItem> Routines { get; } = new();
    public ObservableCollection<RoutineRunItem> RunHistory { get; } = new();
    public ObservableCollection<RoutineTraceStep> TraceSteps { get; } = new();
    public ObservableCollection<RoutineReference> References { get; } = new();
    public ObservableCollection<RoutineDefinition> Catalog { get; } = new();
    public ObservableCollection<RoutineCredentialField> Credentials { get; } = new();
    public ObservableCollection<DetectedIde> DetectedIdes { get; } = new();

    /// <summary>A click on the page outside a button dismisses the status banner.</summary>
    public void HandlePointerReleased() => StatusBanner = "";

    /// <summary>Shows the trace of one recorded run of a routine in place of the newest run's.</summary>
    public void ShowRun(string routineId, string runId)
    {
        TraceSteps.Clear();
        foreach (var step in _engine.Runs.FirstOrDefault(r => r.RoutineId == routineId && r.Id == runId)?.Steps ?? [])
            TraceSteps.Add(step);
    }

    /// <summary>Rebuilds the lists from the engine's routines and recorded runs (newest first; the trace is the newest run's).</summary>
    private void Refresh()
    {
        var runs = _engine.Runs.OrderByDescending(r => r.StartedAt).ToList();
        Routines.Clear();
        Catalog.Clear();
        foreach (var routine in _engine.Routines)
        {
            Catalog.Add(routine);
            var own = runs.Where(r => r.RoutineId == routine.Id).ToList();
            if (own.Count == 0) continue;
            Routines.Add(new RoutineStatusItem(routine, _engine.IsRunning(routine.Id), routine.Name, routine.SourceLabel,
                own[0].RunVia, own[0].Trigger, own.Count, own.Count(r => r.Status == "failed"), "—"));
        }
        RunHistory.Clear();
        foreach (var run in runs)
            RunHistory.Add(new RoutineRunItem(run, run.StartedAt.ToString("g"), run.Status,
                run.FinishedAt is { } end ? $"{(end - run.StartedAt).TotalSeconds:0.0} s" : "…"));
        TraceSteps.Clear();
        foreach (var step in runs.FirstOrDefault()?.Steps ?? [])
            TraceSteps.Add(step);
    }
}
