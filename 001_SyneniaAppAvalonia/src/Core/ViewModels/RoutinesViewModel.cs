using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.Engine.Ide;

namespace Synenia.App.Core.ViewModels;

/// <summary>Routines page: routine status, run details, catalog and the IDEs a run can open.</summary>
public partial class RoutinesViewModel : ObservableObject
{
    [ObservableProperty] private string _statusBanner = "";

    public ObservableCollection<RoutineStatusItem> Routines { get; } = new();
    public ObservableCollection<RoutineRunItem> RunHistory { get; } = new();
    public ObservableCollection<RoutineTraceStep> TraceSteps { get; } = new();
    public ObservableCollection<RoutineReference> References { get; } = new();
    public ObservableCollection<RoutineCatalogItem> Catalog { get; } = new();
    public ObservableCollection<RoutineCredentialField> Credentials { get; } = new();
    public ObservableCollection<DetectedIde> DetectedIdes { get; } = new();

    /// <summary>A click on the page outside a button dismisses the status banner.</summary>
    public void HandlePointerReleased() => StatusBanner = "";
}
