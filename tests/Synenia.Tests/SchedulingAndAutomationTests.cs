/*
 * Tests scheduled chats, routines and recorded processes through the app's shared services. Local
 * LLM and mail servers listen on free ports, and the container's input device is an
 * InputDeviceStub. Settings are written to ConfigurationService before the view models act. Tests
 * delete the chats and processes they create, because the same container serves every test.
 * RunDueAsync is given explicit times, so due runs are checked without waiting for the clock.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using MailStub;
using Avalonia.Input;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Llm;
using Synenia.App.Core.ViewModels;
using Synenia.Engine.Ide;
using Synenia.Engine.Routines;

namespace Synenia.Tests;

/// <summary>Scheduled chats, routines and the process recorder, through the app's own services.</summary>
public class SchedulingAndAutomationTests
{
    /// <summary>
    /// Resolves a required service from the app's container, throwing if none is registered.
    /// </summary>
    private static T Get<T>() where T : notnull => HeadlessApp.Services.GetRequiredService<T>();

    [AvaloniaFact]
    public async Task Daily_chat_due_in_a_minute_runs_once_then_next_runs_tomorrow_and_run_now_adds_history()
    {
        // The chat name includes the port, so Single finds exactly this test's chat. The base URL
        // and model settings send its runs to the local LLM server.
        var port = OllamaManagementTests.FreePort();
        var llm = new LlmStub.LlmStubServer(port);
        llm.Start();
        Get<ConfigurationService>().UpdateSetting(AiEditorActionsService.BaseUrlKey, llm.BaseUrl);
        Get<ConfigurationService>().UpdateSetting(AiEditorActionsService.ModelKey, "stub-model");

        var vm = Get<ScheduledChatsViewModel>();
        var at = DateTime.Now.AddMinutes(1);
        // Frequency index 1, with a time one minute ahead written as HH:mm. Seconds are dropped,
        // so for a now of 14:03:27 the time is 14:04 and NextRunAt is today at 14:04:00, the same
        // value due rebuilds from at.
        vm.OpenCreateDialogCommand.Execute(null);
        (vm.DialogName, vm.DialogPrompt, vm.DialogFrequencyIndex, vm.DialogScheduleTime) = ("Digest " + port, "Summarize my day.", 1, at.ToString("HH:mm"));
        vm.SaveScheduledChatCommand.Execute(null);
        var chat = vm.ScheduledChats.Single(c => c.Name == "Digest " + port);
        var due = at.Date + new TimeSpan(at.Hour, at.Minute, 0);
        Assert.Equal(due, chat.NextRunAt);
        // The agenda lists the chat at that due time.
        Assert.Contains(Get<AgendaViewModel>().Items, i => i.Title == chat.Name && i.When == due);

        // Two checks, 5 and 35 seconds past due, give exactly one execution, so each due time runs
        // once. NextRunAt then moves exactly one day ahead.
        await vm.RunDueAsync(due.AddSeconds(5));
        await vm.RunDueAsync(due.AddSeconds(35));
        var run = Assert.Single(chat.Executions);
        Assert.True(run.Success);
        Assert.False(string.IsNullOrEmpty(run.Response));
        Assert.Equal(due.AddDays(1), chat.NextRunAt);

        // Run now adds a second execution, so both the history and RunCount reach 2.
        await vm.ExecuteNowCommand.ExecuteAsync(chat);
        vm.ShowExecutionHistoryCommand.Execute(chat);
        Assert.Equal(2, vm.Executions.Count);
        Assert.Equal(2, chat.RunCount);

        // An LLM that cannot be reached is recorded as a failed run with its error.
        llm.Dispose();
        await vm.ExecuteNowCommand.ExecuteAsync(chat);
        Assert.False(chat.Executions[^1].Success);
        Assert.False(string.IsNullOrEmpty(chat.Executions[^1].ErrorMessage));
        // Removes the chat so it does not remain for later tests.
        vm.DeleteScheduledChatCommand.Execute(chat);
    }

    [AvaloniaFact]
    public void Weekly_chat_without_a_weekday_is_refused_with_a_message()
    {
        // Frequency index 2 with no weekday chosen keeps the dialog open with an error message and
        // adds no chat.
        var vm = Get<ScheduledChatsViewModel>();
        var count = vm.ScheduledChats.Count;
        vm.OpenCreateDialogCommand.Execute(null);
        (vm.DialogName, vm.DialogPrompt, vm.DialogFrequencyIndex) = ("Weekly", "Plan the week.", 2);
        vm.SaveScheduledChatCommand.Execute(null);
        Assert.True(vm.IsDialogOpen);
        Assert.NotEmpty(vm.DialogError);
        Assert.Equal(count, vm.ScheduledChats.Count);
        vm.CloseDialogCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Deploy_routine_in_the_stand_in_IDE_records_a_run_with_its_steps()
    {
        // The repository's IdeStub folder goes first on PATH, so the detector finds exactly one
        // VsCode entry from it.
        var stubDir = Path.Combine(SettingsTests.RepoRoot, "stubs", "IdeStub");
        Environment.SetEnvironmentVariable("PATH", stubDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var ide = Assert.Single(IdeDetector.Detect(), i => i.IdeType == IdeType.VsCode);
        var engine = Get<RoutineEngine>();
        var vm = Get<RoutinesViewModel>();

        // The deploy routine run succeeds with two steps: open_ide, whose observation holds the
        // asserted output text, and a final step with no tool.
        await engine.StartRunAsync(new RoutineStartRequest("standard-coding-task-deploy", ide.IdeType));
        Dispatcher.UIThread.RunJobs();

        var run = engine.Runs[^1];
        Assert.Equal("succeeded", run.Status);
        Assert.Equal(["open_ide", null], run.Steps.Select(s => s.ToolName));
        Assert.Contains("code stand-in: opened", run.Steps[0].Observation);
        // The routines view model shows this same run object first in its history, with its steps
        // as the trace.
        Assert.Same(run, vm.RunHistory[0].Run);
        Assert.Equal(run.Steps, vm.TraceSteps);
        Assert.Contains(vm.Routines, r => r.Task.Id == "standard-coding-task-deploy" && r.TotalRunCount > 0);
    }

    [AvaloniaFact]
    public async Task Process_recorded_from_the_device_replays_its_steps_in_order_with_progress()
    {
        var vm = Get<ProcessesViewModel>();
        // The container's input device is cast to InputDeviceStub to reach its events file and
        // replay log.
        var device = (InputDeviceStub)Get<IDesktopInputDevice>();
        vm.ShowNewRecordingDialogCommand.Execute(null);
        vm.NewProcessName = "Save note";
        vm.StartRecordingCommand.Execute(null);
        // Events written while recording, one JSON object per line, become the process's steps in
        // order when recording stops.
        File.WriteAllLines(device.EventsFile, [
            """{"type":"click","value":"left","target":"Editor › File"}""",
            """{"type":"type","value":"note.txt","target":"Save dialog › Name"}""",
            """{"type":"key","value":"Enter","target":"Save dialog"}""",
        ]);
        vm.StopRecordingCommand.Execute(null);
        var process = vm.Processes[^1];
        Assert.Equal(["click", "type", "key"], process.Steps.Select(s => s.Type));

        var progress = new List<double>();
        // Each ReplayProgress change is collected and zero values are then dropped. Three steps
        // give k × 100 / 3 after step k: about 33.3, about 66.7, then 100.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ReplayProgress)) progress.Add(vm.ReplayProgress); };
        vm.ReplayStepDelay = TimeSpan.FromMilliseconds(10);
        await vm.ReplayProcessCommand.ExecuteAsync(process);
        Assert.Equal([100.0 / 3, 200.0 / 3, 100], progress.Where(p => p > 0));
        // Each replay log line is tab-separated, with the event type in its second field. The last
        // three lines must match the recorded order.
        Assert.Equal(["click", "type", "key"], File.ReadLines(device.ReplayLog).TakeLast(3).Select(l => l.Split('\t')[1]));
        Assert.Equal(1, process.ExecutionCount);
        vm.DeleteProcessCommand.Execute(process);
    }

    [AvaloniaFact]
    public void Dropping_a_dragged_step_on_another_moves_it_there_and_renumbers()
    {
        var vm = Get<ProcessesViewModel>();
        // A process with steps a, b and c, numbered 1 to 3, is added directly without recording.
        var process = new Synenia.App.Core.Models.ProcessDefinition { Name = "Drag" };
        process.Steps.AddRange(new[] { "a", "b", "c" }.Select((t, i) => new Synenia.App.Core.Models.ProcessStep { StepNumber = i + 1, Type = t }));
        vm.Processes.Add(process);
        vm.OpenEditDialogCommand.Execute(process);

        var data = new DataTransfer();
        // The drag data carries index 0 as text in StepIndexFormat and the drop target is the
        // third step, so a moves to the end. After the save, the steps are renumbered 1, 2, 3.
        data.Add(DataTransferItem.Create(ProcessesViewModel.StepIndexFormat, "0"));
        vm.DropTargetStep = vm.EditSteps[2];
        vm.StepDropCommand.Execute(data);
        vm.SaveProcessCommand.Execute(null);

        Assert.Equal(["b", "c", "a"], process.Steps.Select(s => s.Type));
        Assert.Equal([1, 2, 3], process.Steps.Select(s => s.StepNumber));
        vm.DeleteProcessCommand.Execute(process);
    }

    [AvaloniaFact]
    public async Task Run_now_of_a_chat_notified_in_app_and_by_mail_shows_a_toast_and_mails_the_reply()
    {
        var config = Get<ConfigurationService>();
        using var llm = new LlmStub.LlmStubServer(OllamaManagementTests.FreePort());
        llm.Start();
        config.UpdateSetting(AiEditorActionsService.BaseUrlKey, llm.BaseUrl);
        config.UpdateSetting(AiEditorActionsService.ModelKey, "stub-model");
        var data = Directory.CreateTempSubdirectory("mail-stub-").FullName;
        // The mail server reads its account from a passwd file in its data folder. Its IMAP and
        // SMTP ports are read back from the server for the account settings.
        File.WriteAllText(Path.Combine(data, "passwd"), "alice@example.test secret\n");
        using var mail = new MailStubServer(data, 0, 0);
        mail.Start();
        // Keeps the current Mail:Accounts value so the finally block can put it back, or [] when
        // there was none.
        var accounts = config.GetSetting("Mail:Accounts");
        config.UpdateSetting("Mail:Accounts", JsonSerializer.Serialize(new[] { new MailAccount("Alice", "alice@example.test", "secret",
            new ImapConfig("127.0.0.1", mail.ImapPort, false, "127.0.0.1", mail.SmtpPort, false)) }));
        var vm = Get<ScheduledChatsViewModel>();
        // Notification index 2 with an address: the run must both show a toast in the app and send
        // mail to that address.
        vm.OpenCreateDialogCommand.Execute(null);
        (vm.DialogName, vm.DialogPrompt, vm.DialogNotificationIndex, vm.DialogNotificationEmail) = ("Build report", "Summarize: The build is green. Nothing else.", 2, "bob@example.test");
        vm.SaveScheduledChatCommand.Execute(null);
        var chat = vm.ScheduledChats.Single(c => c.Name == "Build report");
        var main = Get<MainWindowViewModel>();
        var window = new MainWindow { DataContext = main };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        try
        {
            // The palette's navigation entry opens the Scheduled Chats page in the shown window.
            main.CommandPalette.Toggle();
            main.CommandPalette.Execute(main.CommandPalette.Results.Single(r => r.Id == "nav.ScheduledChats"));
            Dispatcher.UIThread.RunJobs();
            // Enter is raised as a KeyDown on this chat's run-now button, which activates it.
            window.GetVisualDescendants().OfType<Button>().First(b => b.Command == vm.ExecuteNowCommand && b.CommandParameter == chat).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            var toasts = window.FindControl<StackPanel>("ToastHost")!;
            // The toast text is compared whole, and the loop polls up to 50 × 100 ms for it.
            bool Toasted() => toasts.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Build report: Summarize: The build is green.");
            for (var i = 0; i < 50 && !Toasted(); i++)
            {
                await Task.Delay(100);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.True(Toasted());
            Assert.True(Assert.Single(chat.Executions).Success, chat.Executions[0].ErrorMessage);
            // The mail server stores each sent message as a file under smtp. Exactly one is
            // expected, holding the address, the subject and the reply text.
            var sent = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(data, "smtp"))));
            Assert.Contains("To: bob@example.test", sent);
            Assert.Contains("Subject: Build report", sent);
            Assert.Contains("Summarize: The build is green.", sent);
        }
        finally
        {
            // Restores the mail accounts, deletes the chat and closes the window even if an
            // assertion fails.
            config.UpdateSetting("Mail:Accounts", accounts ?? "[]");
            vm.DeleteScheduledChatCommand.Execute(chat);
            window.Close();
        }
    }
}
