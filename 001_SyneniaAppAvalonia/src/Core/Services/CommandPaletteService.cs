using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Services;

/// <summary>The command palette: registered command groups, the query, the filtered results and the selection.</summary>
public partial class CommandPaletteService : ObservableObject
{
    private readonly Dictionary<string, List<CommandPaletteItem>> _groups = new();

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private int _selectedIndex;

    public ObservableCollection<CommandPaletteItem> Results { get; } = new();

    public void RegisterCommands(string group, IEnumerable<CommandPaletteItem> items)
    {
        // Registering a group again replaces its items. The list is copied, so later changes to
        // the source aren't seen.
        _groups[group] = items.ToList();
        Refilter();
    }

    public void Toggle()
    {
        if (IsOpen) Close();
        else
        {
            Query = "";
            // Query may already be "", which raises no change, so refilter explicitly to reset the
            // selection.
            Refilter();
            IsOpen = true;
        }
    }

    public void Close() => IsOpen = false;

    public void Execute(CommandPaletteItem? item)
    {
        if (item is null) return;
        // The palette is closed first, so a command that reopens it leaves it open.
        Close();
        item.Execute?.Invoke();
    }

    public void MoveSelection(int delta)
    {
        if (Results.Count == 0) return;
        // Wraps both ways; C# % keeps the dividend's sign, hence the added Count. With 3 results,
        // index 0 and delta -1 give 2.
        SelectedIndex = ((SelectedIndex + delta) % Results.Count + Results.Count) % Results.Count;
    }

    public void ExecuteSelected()
    {
        if (SelectedIndex >= 0 && SelectedIndex < Results.Count) Execute(Results[SelectedIndex]);
    }

    partial void OnQueryChanged(string value) => Refilter();

    private void Refilter()
    {
        // Every space-separated term must appear, ignoring case, in the label, keywords or
        // category; an empty query matches everything.
        var terms = (Query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Results.Clear();
        foreach (var item in _groups.Values.SelectMany(g => g))
        {
            var text = $"{item.Label} {item.Keywords} {item.Category}";
            if (terms.All(t => text.Contains(t, StringComparison.OrdinalIgnoreCase))) Results.Add(item);
        }
        SelectedIndex = Results.Count > 0 ? 0 : -1;
    }
}
