/*
 * Code-behind for a skills manager page: two folder-picker handlers write the chosen local path
 * into the view model's project or global folder, and pointer handlers turn clicks on skill cards
 * into selection changes. Plain, Ctrl and Shift clicks map to select-only, toggle and range
 * selection, and a double-tap either opens a card or, for a recents entry, activates it. After
 * each selection change, CommitSelection pushes the view model's bundle paths into SkillList so
 * the list's visuals and interaction state follow the view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Synenia.App.Avalonia.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SkillsManagerPage : UserControl
{
    public SkillsManagerPage()
    {
        InitializeComponent();
    }

    private SkillsManagerPageViewModel? Vm => DataContext as SkillsManagerPageViewModel;

    private async void OnBrowseProjectFolder(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        // If the page has no top level or no storage provider, no picker can open, so the handler
        // returns without changing anything.
        if (top?.StorageProvider is null) return;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select project folder",
            AllowMultiple = false,
        });
        // A cancelled picker gives an empty list, which leaves the current folder unchanged.
        if (folders.Count > 0 && Vm is { } vm)
            vm.ProjectFolder = folders[0].Path.LocalPath;
    }

    private async void OnBrowseGlobalFolder(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top?.StorageProvider is null) return;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select global skills folder",
            AllowMultiple = false,
        });
        if (folders.Count > 0 && Vm is { } vm)
            vm.GlobalFolder = folders[0].Path.LocalPath;
    }

    private void OnSkillPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: SkillGroupCardViewModel card }) return;
        if (Vm is null) return;

        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // A click with both Ctrl and Shift fails both tests and reaches the last branch, so any
        // Shift click is a range select.
        if (!ctrl && !shift)
        {
            Vm.SelectOnly(card);
        }
        else if (ctrl && !shift)
        {
            Vm.ToggleSelection(card);
        }
        else
        {
            // Shift range select: target the filteredSkills index
            var target = Vm.FilteredSkills.IndexOf(card);
            Vm.RangeSelect(target);
        }

        CommitSelection();
    }

    private void OnSkillDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { DataContext: SkillGroupCardViewModel card }) return;
        if (Vm is not { } vm) return;

        if (card.IsRecentsEntry)
        {
            // Jump into Folder mode at the skill's actual folder, selecting it.
            vm.ActivateRecentSkill(card);
            CommitSelection();
        }
        else
        {
            vm.Open(card);
        }
    }

    private void CommitSelection()
    {
        if (Vm is null) return;
        // Paths come from Skills rather than FilteredSkills, so the list's interaction model gets
        // every skill, including ones the current filter hides.
        var all = Vm.Skills.Select(c => c.BundlePath).ToArray();
        var selected = Vm.SelectedSkills.Select(c => c.BundlePath).ToList();
        SkillList.UpdateVisualSelection(selected);
        SkillList.ForceSetInteractionModel(all, selected);
    }
}
