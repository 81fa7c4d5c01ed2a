using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.ViewModels;

/// <summary>A skill run on a schedule, as stored in .synenia/scheduled-tasks.json.</summary>
public partial class ScheduledTask : ObservableObject
{
    public string Name { get; init; } = "";
    [ObservableProperty] private bool _enabled = true;
    [ObservableProperty] private string? _lastError;
}

/// <summary>A scheduled task with its display strings, shown as a card in the scheduler panel.</summary>
public partial class ScheduledTaskItem(ScheduledTask task) : ObservableObject
{
    public ScheduledTask Task { get; } = task;
    public string SkillDisplayName { get; init; } = "";
    [ObservableProperty] private string _scheduleDisplay = "";
    [ObservableProperty] private string _nextRunDisplay = "";
    [ObservableProperty] private string? _lastRunDisplay;
    [ObservableProperty] private bool _hasError;
}

/// <summary>Scheduled skill tasks: list, run now, pause/resume, delete.</summary>
public partial class SkillSchedulerViewModel : ObservableObject
{
    public ObservableCollection<ScheduledTaskItem> Tasks { get; } = new();

    [RelayCommand]
    private Task RunNowAsync(ScheduledTaskItem? item) => throw new NotImplementedException();

    [RelayCommand]
    private Task ToggleEnabledAsync(ScheduledTaskItem? item) => throw new NotImplementedException();

    [RelayCommand]
    private Task DeleteAsync(ScheduledTaskItem? item) => throw new NotImplementedException();
}
