/*
 * Runs routines as sequences of tool steps in the open project and keeps a persisted run log.
 * StartRunAsync looks the routine up in Routines, which is rebuilt on every read from the built-in
 * deploy routine and the JSON files in the routines folder. It launches each step through
 * RunProcessAsync and appends one trace step per action. Save writes the log and raises
 * RunsChanged when a run starts and again when it ends.
 */
using System.Diagnostics;
using System.Text.Json;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;
using Synenia.Engine.Ide;

namespace Synenia.Engine.Routines;

/// <summary>
/// Runs routines step by step (opening the IDE, running commands) in the open project and records every run with its
/// trace in &lt;data&gt;/routines/runs.json. Routines are the standard ones plus the definitions in &lt;data&gt;/routines/*.json.
/// </summary>
public class RoutineEngine : IRoutineEngine
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The built-in routine; because Routines lists it first, it wins over a local file with the
    /// same Id.
    /// </summary>
    private static readonly RoutineDefinition Deploy = new("standard-coding-task-deploy", "Coding task: deploy", "1.0",
        "Opens the open project in the selected IDE, where the deploy is done.", "Standard",
        [new("open_ide", "Open the project in the selected IDE so the deploy can be done there.", new() { ["path"] = "{workspace}" })]);

    private readonly SidebarViewModel _sidebar;
    private readonly string _folder;
    /// <summary>
    /// Ids of routines with a run in progress; an Id is added when a run starts and removed when it
    /// ends, which is what IsRunning reports.
    /// </summary>
    private readonly HashSet<string> _running = new();
    private readonly List<RoutineRunRecord> _runs;

    public RoutineEngine(ConfigurationService config, SidebarViewModel sidebar)
    {
        _sidebar = sidebar;
        _folder = Path.Combine(config.StoragePath, "routines");
        var runsFile = Path.Combine(_folder, "runs.json");
        _runs = File.Exists(runsFile) ? JsonSerializer.Deserialize<List<RoutineRunRecord>>(File.ReadAllText(runsFile), JsonOptions) ?? new() : new();
    }

    /// <summary>Raised when a run starts or ends.</summary>
    public event Action? RunsChanged;

    /// <summary>
    /// Each file except runs.json is deserialized and marked Local, whatever SourceLabel the file
    /// holds.
    /// </summary>
    public IReadOnlyList<RoutineDefinition> Routines =>
        [Deploy, .. Directory.Exists(_folder)
            ? Directory.GetFiles(_folder, "*.json").Where(f => Path.GetFileName(f) != "runs.json")
                .Select(f => JsonSerializer.Deserialize<RoutineDefinition>(File.ReadAllText(f), JsonOptions)! with { SourceLabel = "Local" })
            : []];

    public IReadOnlyList<RoutineRunRecord> Runs => _runs;

    public bool IsRunning(string routineId) => _running.Contains(routineId);

    public async Task StartRunAsync(RoutineStartRequest request)
    {
        var routine = Routines.FirstOrDefault(r => r.Id == request.RoutineId)
            ?? throw new InvalidOperationException($"Unknown routine '{request.RoutineId}'.");
        // An undetected IDE still lets the run start, with the enum name recorded as RunVia; only
        // an open_ide step then fails.
        var ide = IdeDetector.Detect().FirstOrDefault(i => i.IdeType == request.Ide);
        var run = new RoutineRunRecord { RoutineId = routine.Id, RunVia = ide?.DisplayName ?? request.Ide.ToString(), StartedAt = DateTime.Now };
        _running.Add(routine.Id);
        _runs.Add(run);
        Save();

        // Without an open project, {workspace} falls back to the user profile folder.
        var workspace = _sidebar.CurrentProjectPath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var ok = true;
        foreach (var step in routine.Steps)
        {
            var args = step.Args.ToDictionary(a => a.Key, a => a.Value.Replace("{workspace}", workspace));
            string observation;
            try
            {
                // Any exception, such as an unknown tool, a missing path or command argument, or a
                // process that cannot start, becomes a failed step with its message as the
                // observation.
                var start = step.Tool switch
                {
                    "open_ide" => new ProcessStartInfo(ide?.ExecutablePath ?? throw new InvalidOperationException($"{request.Ide} was not found on this machine.")) { ArgumentList = { args["path"] } },
                    "run" => new ProcessStartInfo(args["command"], args.GetValueOrDefault("arguments", "")),
                    _ => throw new InvalidOperationException($"Unknown tool '{step.Tool}'."),
                };
                (ok, observation) = await RunProcessAsync(start, workspace);
            }
            catch (Exception ex)
            {
                (ok, observation) = (false, ex.Message);
            }
            run.Steps.Add(new RoutineTraceStep("action", step.Tool, step.Thought, JsonSerializer.Serialize(args), observation, null));
            if (!ok) break;
        }
        // The first failure ends the loop, and Steps.Count then includes that failed action, so it
        // equals the step's 1-based number: if step 2 of 3 fails, the answer reads "stopped at
        // step 2".
        run.Steps.Add(new RoutineTraceStep("final", null, null, null, null,
            ok ? $"{routine.Name} finished." : $"{routine.Name} stopped at step {run.Steps.Count}."));
        run.Status = ok ? "succeeded" : "failed";
        run.FinishedAt = DateTime.Now;
        _running.Remove(routine.Id);
        Save();
    }

    /// <summary>Runs a program in the workspace; its output is the step's observation, exit code 0 its success.</summary>
    private static async Task<(bool Ok, string Output)> RunProcessAsync(ProcessStartInfo start, string workspace)
    {
        start.WorkingDirectory = workspace;
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        // Both streams are read concurrently before waiting for exit, so a process that fills
        // either pipe is not left blocked waiting for a reader.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var text = ((await output) + (await error)).Trim();
        // A failure keeps the output but prefixes it, for example "exit code 1: error text".
        return (process.ExitCode == 0, process.ExitCode == 0 ? text : $"exit code {process.ExitCode}: {text}");
    }

    private void Save()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "runs.json"), JsonSerializer.Serialize(_runs, JsonOptions));
        RunsChanged?.Invoke();
    }
}
