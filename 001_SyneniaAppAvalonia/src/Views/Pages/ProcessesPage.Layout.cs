/*
 * Supplies the item templates that the process page's layout names, and starts step reordering by
 * drag and drop. Each editor step row starts a drag that carries the step's position in EditSteps
 * under the view model's StepIndexFormat. The drag-over handler accepts only data in that format
 * and records the step under the pointer in DropTargetStep.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Joins the process page's layout to its item builders and handles the step drag and drop.</summary>
public partial class ProcessesPage
{
    private static readonly DataFormat<string> StepIndexFormat = ProcessesViewModel.StepIndexFormat;

    private static Panel? BuildProcessesPanel() => ItemsStackPanelTemplate.Build();
    private static Control BuildProcessItem() => (Control)ItemTemplates.BuildProcessCard(null!);
    private static Panel? BuildEditStepsPanel() => ItemsStackPanelTemplate.Build();
    private static Panel? BuildFlowNodesPanel() => (Panel)ItemTemplates.BuildFlowNodesPanel(null!);
    private static Control BuildFlowNodeItem() => (Control)ItemTemplates.BuildFlowNode(null!);

    /// <summary>A step row of the editor; pressing it starts a drag that carries the step's index.</summary>
    private static Control BuildEditStepItem()
    {
        var row = BuildStepRow();
        DragDrop.SetAllowDrop(row, true);
        row.PointerPressed += async (_, e) =>
        {
            if (row.DataContext is not ProcessStep step || row.FindLogicalAncestorOfType<ProcessesPage>()?.DataContext is not ProcessesViewModel vm)
                return;
            var data = new DataTransfer();
            // The index travels as a string; for example, the third step in EditSteps is sent as
            // "2". A step not found in the list is sent as "-1".
            data.Add(DataTransferItem.Create(StepIndexFormat, vm.EditSteps.IndexOf(step).ToString()));
            await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
        };
        return row;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer.Contains(StepIndexFormat) ? DragDropEffects.Move : DragDropEffects.None;
        // Set on every drag-over event. Over a control whose DataContext is not a ProcessStep it
        // becomes null.
        if (DataContext is ProcessesViewModel vm)
            vm.DropTargetStep = (e.Source as Control)?.DataContext as ProcessStep;
    }

    /// <summary>
    /// Leaving the control sets the effect back to none, so no move is shown outside it.
    /// </summary>
    private void OnDragLeave(object? sender, DragEventArgs e) => e.DragEffects = DragDropEffects.None;
}
