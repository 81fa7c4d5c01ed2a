using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.ViewModels;

/// <summary>One card of the agenda stream.</summary>
public sealed record AgendaStreamItem(string Title, string? Detail, DateTime When);

/// <summary>Agenda page: the stream of upcoming items and the selected one.</summary>
public partial class AgendaViewModel : ObservableObject
{
    public ObservableCollection<AgendaStreamItem> Items { get; } = new();

    [ObservableProperty] private AgendaStreamItem? _selectedItem;

    [RelayCommand]
    private void SelectItem(AgendaStreamItem item) => SelectedItem = item;
}
