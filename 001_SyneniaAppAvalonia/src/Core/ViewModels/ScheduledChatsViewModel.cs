/*
 * Keeps the user's scheduled chats as one JSON list in the configuration, and a 30-second timer
 * runs those that are due. A run sends the chat's prompt to the LLM, records an execution on the
 * chat, and then mails the reply or raises a toast, as the chat's notification index asks. The
 * dialog properties mirror one chat: the two Open commands fill them, and SaveScheduledChat copies
 * them back and computes the next run with NextRun. Every change goes through Save, which rewrites
 * the whole list and recomputes the summary counts.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models.Chat;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Llm;

namespace Synenia.App.Core.ViewModels;

/// <summary>Scheduled chats page: the list, its summary counts, the create/edit dialog and the run history.</summary>
public partial class ScheduledChatsViewModel : ObservableObject
{
    /// <summary>
    /// Configuration key of the JSON array that holds every chat; Save rewrites it whole.
    /// </summary>
    private const string SettingKey = "ScheduledChats:Items";
    /// <summary>
    /// Positions match DialogFrequencyIndex: index 2 is Weekly, which SaveScheduledChat checks for
    /// weekdays.
    /// </summary>
    private static readonly string[] Frequencies = { "Once", "Daily", "Weekly", "Monthly", "Yearly" };
    /// <summary>
    /// One client shared by all instances; the five-minute timeout bounds a single LLM call.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly ConfigurationService _config;
    /// <summary>
    /// Ids of chats with a run in progress, so a timer tick and ExecuteNow cannot run the same chat
    /// twice at once.
    /// </summary>
    private readonly HashSet<string> _running = new();
    private readonly Timer _timer;
    /// <summary>
    /// Chat open in the dialog, or null while creating; SaveScheduledChat uses it to choose between
    /// adding and updating.
    /// </summary>
    private ScheduledChat? _editing;

    public ScheduledChatsViewModel(ConfigurationService config, IDispatcherService dispatcher)
    {
        _config = config;
        LoadScheduledChats();
        // Due chats run while the app runs: checked every 30 seconds on the UI thread.
        _timer = new Timer(_ => dispatcher.RunOnUI(() => _ = RunDueAsync(DateTime.Now)), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    public ObservableCollection<ScheduledChat> ScheduledChats { get; } = new();
    public ObservableCollection<ScheduledChatExecution> Executions { get; } = new();

    /// <summary>Raised after a run whose notification is in-app, with the text of its toast.</summary>
    public event Action<string>? ToastRequested;

    [ObservableProperty] private int _activeCount;
    [ObservableProperty] private int _totalExecutions;
    [ObservableProperty] private int _upcomingCount;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isDialogOpen;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _dialogName = "";
    [ObservableProperty] private string _dialogDescription = "";
    [ObservableProperty] private string _dialogPrompt = "";
    [ObservableProperty] private int _dialogFrequencyIndex;
    [ObservableProperty] private string _dialogScheduleTime = "09:00";
    [ObservableProperty] private bool _dialogMonday;
    [ObservableProperty] private bool _dialogTuesday;
    [ObservableProperty] private bool _dialogWednesday;
    [ObservableProperty] private bool _dialogThursday;
    [ObservableProperty] private bool _dialogFriday;
    [ObservableProperty] private bool _dialogSaturday;
    [ObservableProperty] private bool _dialogSunday;
    [ObservableProperty] private decimal? _dialogDayOfMonth = 1;
    [ObservableProperty] private DateTime? _dialogStartDate;
    [ObservableProperty] private int _dialogNotificationIndex;
    [ObservableProperty] private string _dialogNotificationEmail = "";
    [ObservableProperty] private string _dialogError = "";
    [ObservableProperty] private bool _isExecutionHistoryOpen;
    [ObservableProperty] private string _executionHistoryTitle = "";

    [RelayCommand]
    private void LoadScheduledChats()
    {
        // A missing or blank setting, or JSON that deserializes to null, leaves the list empty.
        IsLoading = true;
        ScheduledChats.Clear();
        var json = _config.GetSetting(SettingKey);
        if (!string.IsNullOrWhiteSpace(json))
            foreach (var chat in JsonConvert.DeserializeObject<List<ScheduledChat>>(json) ?? new())
                ScheduledChats.Add(chat);
        UpdateCounts();
        IsLoading = false;
    }

    [RelayCommand]
    private void OpenCreateDialog()
    {
        _editing = null;
        IsEditing = false;
        // Chained assignment clears all four text fields.
        DialogName = DialogDescription = DialogPrompt = DialogNotificationEmail = "";
        DialogFrequencyIndex = 0;
        DialogScheduleTime = "09:00";
        DialogMonday = DialogTuesday = DialogWednesday = DialogThursday = DialogFriday = DialogSaturday = DialogSunday = false;
        DialogDayOfMonth = 1;
        DialogStartDate = DateTime.Today;
        DialogNotificationIndex = 0;
        DialogError = "";
        IsDialogOpen = true;
    }

    [RelayCommand]
    private void OpenEditDialog(ScheduledChat chat)
    {
        _editing = chat;
        IsEditing = true;
        DialogName = chat.Name;
        DialogDescription = chat.Description ?? "";
        DialogPrompt = chat.Prompt;
        // An unknown frequency gives IndexOf -1, which Math.Max turns into 0 (Once).
        DialogFrequencyIndex = Math.Max(0, Array.IndexOf(Frequencies, chat.Frequency));
        DialogScheduleTime = chat.ScheduleTime;
        DialogMonday = chat.Weekdays.Contains(DayOfWeek.Monday);
        DialogTuesday = chat.Weekdays.Contains(DayOfWeek.Tuesday);
        DialogWednesday = chat.Weekdays.Contains(DayOfWeek.Wednesday);
        DialogThursday = chat.Weekdays.Contains(DayOfWeek.Thursday);
        DialogFriday = chat.Weekdays.Contains(DayOfWeek.Friday);
        DialogSaturday = chat.Weekdays.Contains(DayOfWeek.Saturday);
        DialogSunday = chat.Weekdays.Contains(DayOfWeek.Sunday);
        DialogDayOfMonth = chat.DayOfMonth;
        DialogStartDate = chat.StartDate;
        DialogNotificationIndex = chat.NotificationIndex;
        DialogNotificationEmail = chat.NotificationEmail ?? "";
        DialogError = "";
        IsDialogOpen = true;
    }

    [RelayCommand]
    private void CloseDialog() => IsDialogOpen = false;

    [RelayCommand]
    private void SaveScheduledChat()
    {
        // A missing name or prompt returns without an error message, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(DialogName) || string.IsNullOrWhiteSpace(DialogPrompt))
            return;
        // Only a time in HH:mm form such as 09:00 is accepted; the same parse in NextRun would
        // otherwise yield no next run.
        if (!TimeSpan.TryParseExact(DialogScheduleTime, "hh\\:mm", CultureInfo.InvariantCulture, out _))
        {
            DialogError = "Enter the time as HH:mm, e.g. 09:00.";
            return;
        }
        // Index 2 is Weekly, which needs at least one day.
        if (DialogFrequencyIndex == 2 && !(DialogMonday || DialogTuesday || DialogWednesday || DialogThursday || DialogFriday || DialogSaturday || DialogSunday))
        {
            DialogError = "Choose at least one weekday for a weekly task.";
            return;
        }
        DialogError = "";
        // Editing changes the existing instance in place rather than a copy.
        var chat = _editing ?? new ScheduledChat();
        chat.Name = DialogName.Trim();
        chat.Description = DialogDescription;
        chat.Prompt = DialogPrompt;
        chat.Frequency = Frequencies[Math.Clamp(DialogFrequencyIndex, 0, Frequencies.Length - 1)];
        chat.ScheduleTime = DialogScheduleTime;
        // Keeps the checked days, in Monday-to-Sunday order.
        chat.Weekdays = new[] { (DialogMonday, DayOfWeek.Monday), (DialogTuesday, DayOfWeek.Tuesday), (DialogWednesday, DayOfWeek.Wednesday),
            (DialogThursday, DayOfWeek.Thursday), (DialogFriday, DayOfWeek.Friday), (DialogSaturday, DayOfWeek.Saturday), (DialogSunday, DayOfWeek.Sunday) }
            .Where(d => d.Item1).Select(d => d.Item2).ToList();
        // A cleared day-of-month box becomes 1; any fraction is cut off by the cast.
        chat.DayOfMonth = (int)(DialogDayOfMonth ?? 1);
        chat.StartDate = DialogStartDate;
        chat.NotificationIndex = DialogNotificationIndex;
        chat.NotificationEmail = DialogNotificationEmail;
        // Null when the time cannot be parsed, or for a Once chat whose time has already passed;
        // such a chat is never picked up by RunDueAsync.
        chat.NextRunAt = NextRun(chat, DateTime.Now);
        if (_editing is null)
            ScheduledChats.Add(chat);
        else
            ScheduledChats[ScheduledChats.IndexOf(chat)] = chat;
        IsDialogOpen = false;
        Save();
    }

    [RelayCommand]
    private Task ExecuteNow(ScheduledChat chat) => RunAsync(chat);

    /// <summary>Runs every active chat whose next run is due, then moves its next run on.</summary>
    public async Task RunDueAsync(DateTime now)
    {
        // The list is copied first because the loop replaces items in the collection. A null
        // NextRunAt never compares as due.
        foreach (var chat in ScheduledChats.Where(c => c.Status == "Active" && c.NextRunAt <= now).ToList())
        {
            // A chat skipped because it is still running keeps its NextRunAt and is tried again on
            // the next tick.
            if (!await RunAsync(chat)) continue;
            // Adding a second moves the next run past the slot that just ran. For a Once chat this
            // gives null, so it stops being due.
            chat.NextRunAt = NextRun(chat, now.AddSeconds(1));
            Replace(chat);
            Save();
        }
    }

    /// <summary>Sends the chat's prompt to the LLM, records the outcome and notifies as the chat asks; false when a run of it is still going.</summary>
    private async Task<bool> RunAsync(ScheduledChat chat)
    {
        // HashSet.Add returns false when the id is already there.
        if (!_running.Add(chat.Id)) return false;
        var watch = Stopwatch.StartNew();
        string? reply = null, error = null;
        try
        {
            // A failure in the LLM call or in sending mail only sets error; the run is still
            // recorded below as failed.
            reply = await AskLlmAsync(chat.Prompt);
            // E-mail (1) and Both (2) send the reply to the chat's address from the first mail account, as the mail page sends.
            if (chat.NotificationIndex != 0)
                await MailAccountsViewModel.SendAsync(MailAccountsViewModel.Load(_config).FirstOrDefault() ?? throw new InvalidOperationException("No mail account to send the reply from."),
                    new MailComposerViewModel { To = chat.NotificationEmail ?? "", Subject = chat.Name, BodyMarkdown = reply });
        }
        catch (Exception ex) { error = ex.Message; }
        finally { _running.Remove(chat.Id); }
        // The elapsed time includes sending the mail.
        chat.Executions.Add(new ScheduledChatExecution(error is null, DateTime.Now, error, watch.ElapsedMilliseconds, reply));
        // Failed runs count too, so TotalExecutions includes them.
        chat.RunCount++;
        Replace(chat);
        Save();
        // In-App (0) and Both (2) show the outcome as a toast in the main window.
        if (chat.NotificationIndex != 1) ToastRequested?.Invoke($"{chat.Name}: {error ?? reply}");
        return true;
    }

    /// <summary>One chat completion with the LLM settings (Llm:CustomBaseUrl, Llm:Model, Llm:ApiKey).</summary>
    private async Task<string> AskLlmAsync(string prompt)
    {
        // The request body holds a single user message with the prompt and no earlier history.
        using var request = AiEditorActionsService.ChatRequest(_config, new JsonObject
        {
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = prompt }),
        });
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // Reads choices[0].message.content from the chat completion response; any missing step in
        // that path gives an empty string.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())?["choices"]?[0]?["message"]?["content"]?.GetValue<string>() ?? "";
    }

    private void Replace(ScheduledChat chat)
    {
        // A chat no longer in the list, for example one deleted while it ran, is ignored.
        if (ScheduledChats.IndexOf(chat) is var index and >= 0)
            ScheduledChats[index] = chat;
    }

    [RelayCommand]
    private void PauseScheduledChat(ScheduledChat chat)
    {
        // Toggles: Paused becomes Active, and any other status becomes Paused.
        chat.Status = chat.Status == "Paused" ? "Active" : "Paused";
        Replace(chat);
        Save();
    }

    [RelayCommand]
    private void DeleteScheduledChat(ScheduledChat chat)
    {
        ScheduledChats.Remove(chat);
        Save();
    }

    [RelayCommand]
    private void ShowExecutionHistory(ScheduledChat chat)
    {
        ExecutionHistoryTitle = chat.Name;
        Executions.Clear();
        // Newest execution first.
        foreach (var execution in chat.Executions.OrderByDescending(x => x.ExecutedAt))
            Executions.Add(execution);
        IsExecutionHistoryOpen = true;
    }

    [RelayCommand]
    private void CloseExecutionHistory() => IsExecutionHistoryOpen = false;

    private void Save()
    {
        _config.UpdateSetting(SettingKey, JsonConvert.SerializeObject(ScheduledChats.ToList()));
        UpdateCounts();
    }

    private void UpdateCounts()
    {
        ActiveCount = ScheduledChats.Count(c => c.Status == "Active");
        TotalExecutions = ScheduledChats.Sum(c => c.RunCount);
        // Only active chats whose next run lies ahead are counted; a null NextRunAt is not.
        UpcomingCount = ScheduledChats.Count(c => c.Status == "Active" && c.NextRunAt > DateTime.Now);
    }

    /// <summary>The first run at or after <paramref name="now"/> for the chat's frequency.</summary>
    private static DateTime? NextRun(ScheduledChat chat, DateTime now)
    {
        // An unparsable time means no next run.
        if (!TimeSpan.TryParseExact(chat.ScheduleTime, "hh\\:mm", CultureInfo.InvariantCulture, out var time))
            return null;
        // Starts on the start date, or today, at the scheduled time. Example: Weekly on Monday at
        // 09:00 with no start date, and now Wednesday 10:00. Wednesday 09:00 is before now, so the
        // loop adds a day at a time until Monday 09:00.
        var next = (chat.StartDate ?? now).Date + time;
        if (chat.Frequency == "Monthly")
            next = new DateTime(next.Year, next.Month, Math.Min(chat.DayOfMonth, DateTime.DaysInMonth(next.Year, next.Month))) + time;
        // A Weekly chat with no weekdays steps like Daily.
        while (next < now || (chat.Frequency == "Weekly" && chat.Weekdays.Count > 0 && !chat.Weekdays.Contains(next.DayOfWeek)))
        {
            next = chat.Frequency switch
            {
                "Daily" or "Weekly" => next.AddDays(1),
                "Monthly" => next.AddMonths(1),
                "Yearly" => next.AddYears(1),
                _ => DateTime.MaxValue,
            };
            // Once, or an unknown frequency, has no later slot, so a past time gives null.
            if (next == DateTime.MaxValue) return null;
        }
        return next;
    }
}
