/*
 * Keeps the scheduled skill tasks of the open project in an observable list. The list is loaded
 * from .synenia/scheduled-tasks.json and rebuilt whenever the sidebar switches project. A
 * 30-second timer posts RunDueAsync to the UI thread, which runs each enabled task whose next run
 * time has passed, one after another. A run rescans the workspace's skills and streams the skill's
 * reply from the AI service, optionally writing it to a file inside the project. It then records
 * or clears the error, recomputes the next run with Cron.Next and rewrites the whole file. The
 * _running set stops the timer and Run Now from starting the same card twice.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services.Llm;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Core.ViewModels;

/// <summary>A skill run on a schedule, as stored in .synenia/scheduled-tasks.json.</summary>
public partial class ScheduledTask : ObservableObject
{
    public string Name { get; init; } = "";
    /// <summary>The identifier (folder name) of the skill to run.</summary>
    public string Skill { get; init; } = "";
    /// <summary>Five-field cron expression: minute hour day-of-month month day-of-week.</summary>
    public string Schedule { get; init; } = "";
    public string Input { get; init; } = "";
    /// <summary>Project-relative file the skill's reply is written to.</summary>
    public string? Output { get; init; }
    /// <summary>
    /// Disabled tasks get no NextRun, so RunDueAsync skips them; Run Now still runs them.
    /// </summary>
    [ObservableProperty] private bool _enabled = true;
    /// <summary>
    /// Holds the message of the exception from the last run and is set back to null when a run
    /// succeeds; it drives HasError.
    /// </summary>
    [ObservableProperty] private string? _lastError;
    /// <summary>
    /// Stamped in UTC after every run, failed ones included, and shown in local time.
    /// </summary>
    [ObservableProperty] private DateTime? _lastRun;
}

/// <summary>A scheduled task with its display strings, shown as a card in the scheduler panel.</summary>
public partial class ScheduledTaskItem(ScheduledTask task) : ObservableObject
{
    public ScheduledTask Task { get; } = task;
    public string SkillDisplayName { get; init; } = "";
    /// <summary>
    /// Null when the task is disabled or Cron.Next finds no match; a null never compares as due.
    /// </summary>
    public DateTime? NextRun { get; set; }
    [ObservableProperty] private string _scheduleDisplay = "";
    [ObservableProperty] private string _nextRunDisplay = "";
    [ObservableProperty] private string? _lastRunDisplay;
    [ObservableProperty] private bool _hasError;
}

/// <summary>Scheduled skill tasks of the open workspace: list, run now, pause/resume, delete; due tasks run while the app runs.</summary>
public partial class SkillSchedulerViewModel : ObservableObject
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively; the indented output
    /// keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly SkillLibrary _library;
    private readonly AiEditorActionsService _ai;
    private readonly SidebarViewModel _sidebar;
    /// <summary>
    /// Cards whose run is in progress; RunAsync adds a card before the run and removes it after, so
    /// overlapping triggers for one card are dropped.
    /// </summary>
    private readonly HashSet<ScheduledTaskItem> _running = new();
    /// <summary>
    /// Held in a field so the timer stays referenced for the life of the view model.
    /// </summary>
    private readonly Timer _timer;

    public SkillSchedulerViewModel(SkillLibrary library, AiEditorActionsService ai, SidebarViewModel sidebar, IDispatcherService dispatcher)
    {
        _library = library;
        _ai = ai;
        _sidebar = sidebar;
        sidebar.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SidebarViewModel.CurrentProjectPath)) Load();
        };
        Load();
        // The first tick comes after 30 seconds and then every 30 seconds, so a task runs up to
        // about 30 seconds after its minute. The callback runs on a pool thread and hands the work
        // to the UI thread, because the work reads and updates the bound collection.
        _timer = new Timer(_ => dispatcher.RunOnUI(() => _ = RunDueAsync(DateTime.Now)), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public ObservableCollection<ScheduledTaskItem> Tasks { get; } = new();

    /// <summary>
    /// Null when no project is open, which leaves Load with an empty list and makes Save a no-op.
    /// </summary>
    private string? TasksFile => string.IsNullOrEmpty(_sidebar.CurrentProjectPath)
        ? null : Path.Combine(_sidebar.CurrentProjectPath, ".synenia", "scheduled-tasks.json");

    /// <summary>Reads the workspace's scheduled-tasks.json (nothing when no project is open).</summary>
    public void Load()
    {
        Tasks.Clear();
        if (TasksFile is not { } file || !File.Exists(file)) return;
        List<ScheduledTask> tasks;
        // Malformed JSON leaves the list empty rather than failing.
        try { tasks = JsonSerializer.Deserialize<List<ScheduledTask>>(File.ReadAllText(file), JsonOptions) ?? []; }
        catch (JsonException) { return; }
        foreach (var task in tasks)
        {
            // The skill identifier doubles as its display name, and the raw cron text is shown as
            // the schedule.
            var item = new ScheduledTaskItem(task) { SkillDisplayName = task.Skill, ScheduleDisplay = task.Schedule };
            Refresh(item, DateTime.Now);
            Tasks.Add(item);
        }
    }

    private void Save()
    {
        if (TasksFile is not { } file) return;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writes only the ScheduledTask objects, in list order, including the generated Enabled,
        // LastError and LastRun properties.
        File.WriteAllText(file, JsonSerializer.Serialize(Tasks.Select(t => t.Task), JsonOptions));
    }

    private static void Refresh(ScheduledTaskItem item, DateTime now)
    {
        // Example: "0 9 * * *" at 08:15 gives 09:00 the same day; at 09:00 it gives 09:00 the next
        // day, because Next looks strictly after now.
        item.NextRun = item.Task.Enabled ? Cron.Next(item.Task.Schedule, now) : null;
        item.NextRunDisplay = item.NextRun?.ToString("g") ?? "—";
        item.LastRunDisplay = item.Task.LastRun?.ToLocalTime().ToString("g");
        item.HasError = !string.IsNullOrEmpty(item.Task.LastError);
    }

    /// <summary>Runs every enabled task whose next run time has come.</summary>
    public async Task RunDueAsync(DateTime now)
    {
        // ToList copies the due items, so awaiting a run cannot break the enumeration if the list
        // changes meanwhile; each run finishes before the next one starts.
        foreach (var item in Tasks.Where(t => t.Task.Enabled && t.NextRun <= now).ToList())
            await RunAsync(item);
    }

    /// <summary>Runs the task's skill on its input through the LLM and writes the reply to its output file.</summary>
    private async Task RunAsync(ScheduledTaskItem item)
    {
        // A card that is already running is skipped silently, and no error is recorded.
        if (!_running.Add(item)) return;
        var task = item.Task;
        try
        {
            var workspace = _sidebar.CurrentProjectPath!;
            // The skills are rescanned on every run, so a renamed or removed skill shows up as
            // this task's LastError.
            var skill = _library.Scan(workspace).Skills.FirstOrDefault(s => s.Identifier == task.Skill)
                ?? throw new InvalidOperationException($"Skill '{task.Skill}' not found.");
            if (_library.IsDisabled(skill)) throw new InvalidOperationException($"Skill '{task.Skill}' is disabled.");
            var reply = new System.Text.StringBuilder();
            // Progress is ignored and there is no cancellation; the reply is the chunks joined in
            // order.
            await foreach (var chunk in _ai.StreamSkillAsync(skill, task.Input, _ => { }, CancellationToken.None))
                reply.Append(chunk);
            // Without an Output the reply is dropped, but the run still counts as a success.
            if (!string.IsNullOrEmpty(task.Output))
            {
                var target = Path.GetFullPath(Path.Combine(workspace, task.Output));
                // Example: with project /p, the Output "../x.md" resolves to /x.md and is refused;
                // the appended separator also refuses /p2/x.md. The comparison is ordinal, so case
                // must match.
                if (!target.StartsWith(Path.GetFullPath(workspace) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new InvalidOperationException($"Output '{task.Output}' lies outside the project.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await File.WriteAllTextAsync(target, reply.ToString());
            }
            task.LastError = null;
        }
        catch (Exception e)
        {
            task.LastError = e.Message;
        }
        finally
        {
            // The finally block stamps, releases, reschedules and saves for successes and failures
            // alike.
            task.LastRun = DateTime.UtcNow;
            _running.Remove(item);
            // The next run is computed from the end of the run, so slots that passed while it ran
            // are not replayed.
            Refresh(item, DateTime.Now);
            Save();
        }
    }

    /// <summary>
    /// Runs whatever Enabled and the schedule say, through the same guard as timed runs.
    /// </summary>
    [RelayCommand]
    private Task RunNowAsync(ScheduledTaskItem? item) => item is null ? Task.CompletedTask : RunAsync(item);

    [RelayCommand]
    private Task ToggleEnabledAsync(ScheduledTaskItem? item)
    {
        if (item is null) return Task.CompletedTask;
        // Re-enabling computes the next run from now, so slots missed while paused are skipped.
        item.Task.Enabled = !item.Task.Enabled;
        Refresh(item, DateTime.Now);
        Save();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task DeleteAsync(ScheduledTaskItem? item)
    {
        // Saves only when the card was actually in the list.
        if (item is not null && Tasks.Remove(item)) Save();
        return Task.CompletedTask;
    }
}

/// <summary>Five-field cron expressions (minute hour day-of-month month day-of-week) with *, lists, ranges and steps.</summary>
public static class Cron
{
    /// <summary>
    /// Bounds for each field, in expression order. Day of week 0 is Sunday, matching the DayOfWeek
    /// cast below, and 7 is rejected.
    /// </summary>
    private static readonly (int Min, int Max)[] Ranges = [(0, 59), (0, 23), (1, 31), (1, 12), (0, 6)];

    /// <summary>The first whole minute after <paramref name="after"/> that matches, within a year; null for an invalid expression.</summary>
    public static DateTime? Next(string expression, DateTime after)
    {
        var parts = expression.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5) return null;
        var sets = new HashSet<int>[5];
        for (var i = 0; i < 5; i++)
            if (Parse(parts[i], Ranges[i].Min, Ranges[i].Max) is { } set) sets[i] = set;
            else return null;
        // Drops the seconds and adds a minute, so the result is strictly after the given time; the
        // Kind of the input is kept.
        var t = new DateTime(after.Year, after.Month, after.Day, after.Hour, after.Minute, 0, after.Kind).AddMinutes(1);
        // The search stops after one year, so an expression that never matches, such as "0 0 30 2
        // *", yields null.
        for (var end = t.AddYears(1); t < end; t = t.AddMinutes(1))
        {
            // Month, day of month and day of week must all match. Otherwise t jumps to 23:59, so
            // the loop's next step lands on the following midnight.
            if (!sets[3].Contains(t.Month) || !sets[2].Contains(t.Day) || !sets[4].Contains((int)t.DayOfWeek)) { t = t.Date.AddDays(1).AddMinutes(-1); continue; }
            // Example: at 10:37 with hour 10 not allowed, t becomes 10:59 and the step moves to
            // 11:00.
            if (!sets[1].Contains(t.Hour)) { t = t.Date.AddHours(t.Hour + 1).AddMinutes(-1); continue; }
            if (sets[0].Contains(t.Minute)) return t;
        }
        return null;
    }

    private static HashSet<int>? Parse(string field, int min, int max)
    {
        var set = new HashSet<int>();
        foreach (var part in field.Split(','))
        {
            var (range, step) = part.Split('/') is [var r, var s] && int.TryParse(s, out var st) && st > 0 ? (r, st) : (part, 1);
            int lo, hi;
            if (range == "*") (lo, hi) = (min, max);
            else if (range.Split('-') is [var a, var b] && int.TryParse(a, out lo) && int.TryParse(b, out hi)) { }
            else if (int.TryParse(range, out lo)) hi = part.Contains('/') ? max : lo;
            else return null;
            // Rejects values outside the field's bounds and reversed ranges, such as "10-5" or
            // minute 60.
            if (lo < min || hi > max || lo > hi) return null;
            for (var v = lo; v <= hi; v += step) set.Add(v);
        }
        return set;
    }
}
