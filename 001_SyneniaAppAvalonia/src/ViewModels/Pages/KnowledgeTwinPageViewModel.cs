using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Avalonia.ViewModels.Pages;

/// <summary>Knowledge twin page: the twin cards, the knowledge docs entries and the keyboard-driven twin browser.</summary>
public partial class KnowledgeTwinPageViewModel : ObservableObject
{
    private const int PageSize = 10;

    public ObservableCollection<KnowledgeTwinCard> Twins { get; } = new();
    public ObservableCollection<KnowledgeEntry> Entries { get; } = new();
    public ObservableCollection<KnowledgeTwinRowViewModel> Rows { get; } = new();
    public ObservableCollection<KnowledgeTwinQuadRowViewModel> SelectedTriples { get; } = new();

    [ObservableProperty] private string? _knowledgeFolderPath;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private KnowledgeTwinDetailViewModel? _selectedDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasExpandedBodyRegion), nameof(HasCollapsedBodyRegion))]
    [NotifyCanExecuteChangedFor(nameof(MoveSelectionCommand))]
    private KnowledgeTwinRowViewModel? _selectedRow;

    public bool HasSelection => SelectedRow is not null;
    public bool HasExpandedBodyRegion => SelectedRow?.IsBodyExpanded == true;
    public bool HasCollapsedBodyRegion => SelectedRow is { IsBodyExpanded: false };

    [RelayCommand]
    private void OpenDetail(KnowledgeTwinCard card) => throw new NotImplementedException();

    [RelayCommand]
    private void Archive(KnowledgeTwinCard card) => throw new NotImplementedException();

    [RelayCommand]
    private void Delete(KnowledgeTwinCard card) => throw new NotImplementedException();

    [RelayCommand]
    private void Search() => throw new NotImplementedException();

    [RelayCommand]
    private void OpenKnowledgeTwinTab() => throw new NotImplementedException();

    [RelayCommand]
    private void OpenKnowledgeTwinDetailInSelectedTab() => throw new NotImplementedException();

    [RelayCommand]
    private void OpenKnowledgeTwinDetailInNewTab() => throw new NotImplementedException();

    public Task<string?> ExportBundleAsync() => throw new NotImplementedException();
    public void RecordFeedback(string path, string vote) => throw new NotImplementedException();
    public Task IngestFileAsync(string path) => throw new NotImplementedException();
    public void OpenSelectedDetail() => throw new NotImplementedException();
    public void CopyPageKey() => throw new NotImplementedException();

    private bool CanMoveSelection(int delta)
    {
        var target = (SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow)) + delta;
        return target >= 0 && target < Rows.Count;
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelection))]
    private void MoveSelection(int delta) => SelectAt((SelectedRow is null ? -1 : Rows.IndexOf(SelectedRow)) + delta);

    private void SelectAt(int index)
    {
        if (Rows.Count == 0) return;
        SelectedRow = Rows[Math.Clamp(index, 0, Rows.Count - 1)];
    }

    public void PageUp() => SelectAt(Rows.IndexOf(SelectedRow!) - PageSize);
    public void PageDown() => SelectAt(Rows.IndexOf(SelectedRow!) + PageSize);
    public void SelectFirstRow() => SelectAt(0);
    public void SelectLastRow() => SelectAt(Rows.Count - 1);

    public void ExpandSelectedBody() => SetBodyExpanded(true);
    public void CollapseSelectedBody() => SetBodyExpanded(false);

    private void SetBodyExpanded(bool expanded)
    {
        if (SelectedRow is null) return;
        SelectedRow.IsBodyExpanded = expanded;
        OnPropertyChanged(nameof(HasExpandedBodyRegion));
        OnPropertyChanged(nameof(HasCollapsedBodyRegion));
    }
}
