using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.ViewModels;

/// <summary>One card of the agenda stream.</summary>
public sealed record AgendaStreamItem(string Title, string? Detail, DateTime When);

/// <summary>Agenda page: what comes up next (the next runs of the active scheduled chats), soonest first, and the selected item.</summary>
public partial class AgendaViewModel : ObservableObject
{
    private readonly ScheduledChatsViewModel _scheduledChats;

    public AgendaViewModel(ScheduledChatsViewModel scheduledChats)
    {
        _scheduledChats = scheduledChats;
        scheduledChats.ScheduledChats.CollectionChanged += (_, _) => Refresh();
        Refresh();
    }

    public ObservableCollection<AgendaStreamItem> Items { get; } = new();

    [ObservableProperty] private AgendaStreamItem? _selectedItem;

    [RelayCommand]
    private void SelectItem(AgendaStreamItem item) => SelectedItem = item;

    private void Refresh()
    {
        Items.Clear();
        foreach (var chat in _scheduledChats.ScheduledChats.Where(c => c.Status == "Active" && c.NextRunAt is not null).OrderBy(c => c.NextRunAt))
            Items.Add(new AgendaStreamItem(chat.Name, string.IsNullOrWhiteSpace(chat.Description) ? chat.Prompt : chat.Description, chat.NextRunAt!.Value));
    }
}
