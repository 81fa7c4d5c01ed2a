using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Synenia.App.Core.Models.Chat;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Scheduled chats page: the list, its summary counts, the create/edit dialog and the run history.</summary>
public partial class ScheduledChatsViewModel : ObservableObject
{
    private const string SettingKey = "ScheduledChats:Items";
    private static readonly string[] Frequencies = { "Once", "Daily", "Weekly", "Monthly", "Yearly" };
    private readonly ConfigurationService _config;
    private ScheduledChat? _editing;

    public ScheduledChatsViewModel(ConfigurationService config)
    {
        _config = config;
        LoadScheduledChats();
    }

    public ObservableCollection<ScheduledChat> ScheduledChats { get; } = new();
    public ObservableCollection<ScheduledChatExecution> Executions { get; } = new();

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
    [ObservableProperty] private bool _isExecutionHistoryOpen;
    [ObservableProperty] private string _executionHistoryTitle = "";

    [RelayCommand]
    private void LoadScheduledChats()
    {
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
        DialogName = DialogDescription = DialogPrompt = DialogNotificationEmail = "";
        DialogFrequencyIndex = 0;
        DialogScheduleTime = "09:00";
        DialogMonday = DialogTuesday = DialogWednesday = DialogThursday = DialogFriday = DialogSaturday = DialogSunday = false;
        DialogDayOfMonth = 1;
        DialogStartDate = DateTime.Today;
        DialogNotificationIndex = 0;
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
        IsDialogOpen = true;
    }

    [RelayCommand]
    private void CloseDialog() => IsDialogOpen = false;

    [RelayCommand]
    private void SaveScheduledChat()
    {
        if (string.IsNullOrWhiteSpace(DialogName) || string.IsNullOrWhiteSpace(DialogPrompt))
            return;
        var chat = _editing ?? new ScheduledChat();
        chat.Name = DialogName.Trim();
        chat.Description = DialogDescription;
        chat.Prompt = DialogPrompt;
        chat.Frequency = Frequencies[Math.Clamp(DialogFrequencyIndex, 0, Frequencies.Length - 1)];
        chat.ScheduleTime = DialogScheduleTime;
        chat.Weekdays = new[] { (DialogMonday, DayOfWeek.Monday), (DialogTuesday, DayOfWeek.Tuesday), (DialogWednesday, DayOfWeek.Wednesday),
            (DialogThursday, DayOfWeek.Thursday), (DialogFriday, DayOfWeek.Friday), (DialogSaturday, DayOfWeek.Saturday), (DialogSunday, DayOfWeek.Sunday) }
            .Where(d => d.Item1).Select(d => d.Item2).ToList();
        chat.DayOfMonth = (int)(DialogDayOfMonth ?? 1);
        chat.StartDate = DialogStartDate;
        chat.NotificationIndex = DialogNotificationIndex;
        chat.NotificationEmail = DialogNotificationEmail;
        chat.NextRunAt = NextRun(chat, DateTime.Now);
        if (_editing is null)
            ScheduledChats.Add(chat);
        else
            ScheduledChats[ScheduledChats.IndexOf(chat)] = chat;
        IsDialogOpen = false;
        Save();
    }

    [RelayCommand]
    private Task ExecuteNow(ScheduledChat chat) => throw new NotImplementedException();

    [RelayCommand]
    private void PauseScheduledChat(ScheduledChat chat)
    {
        chat.Status = chat.Status == "Paused" ? "Active" : "Paused";
        ScheduledChats[ScheduledChats.IndexOf(chat)] = chat;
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
        UpcomingCount = ScheduledChats.Count(c => c.Status == "Active" && c.NextRunAt > DateTime.Now);
    }

    /// <summary>The first run at or after <paramref name="now"/> for the chat's frequency.</summary>
    private static DateTime? NextRun(ScheduledChat chat, DateTime now)
    {
        if (!TimeSpan.TryParseExact(chat.ScheduleTime, "hh\\:mm", CultureInfo.InvariantCulture, out var time))
            return null;
        var next = (chat.StartDate ?? now).Date + time;
        if (chat.Frequency == "Monthly")
            next = new DateTime(next.Year, next.Month, Math.Min(chat.DayOfMonth, DateTime.DaysInMonth(next.Year, next.Month))) + time;
        while (next < now || (chat.Frequency == "Weekly" && chat.Weekdays.Count > 0 && !chat.Weekdays.Contains(next.DayOfWeek)))
        {
            next = chat.Frequency switch
            {
                "Daily" or "Weekly" => next.AddDays(1),
                "Monthly" => next.AddMonths(1),
                "Yearly" => next.AddYears(1),
                _ => DateTime.MaxValue,
            };
            if (next == DateTime.MaxValue) return null;
        }
        return next;
    }
}
