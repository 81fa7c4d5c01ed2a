using Avalonia.Controls;
using Avalonia.Input;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Joins the process page's layout to its item builders and handles the step drag feedback.</summary>
public partial class ProcessesPage
{
    private static readonly DataFormat<string> StepIndexFormat = DataFormat.CreateStringApplicationFormat("process-step-index");

    private static Panel? BuildProcessesPanel() => ItemsStackPanelTemplate.Build();
    private static Control BuildProcessItem() => (Control)XamlClosure_39.BuildPageTree(null!);
    private static Panel? BuildEditStepsPanel() => ItemsStackPanelTemplate.Build();
    private static Control BuildEditStepItem() => BuildStepRow();
    private static Panel? BuildFlowNodesPanel() => (Panel)XamlClosure_39.Build_5(null!);
    private static Control BuildFlowNodeItem() => (Control)XamlClosure_39.Build_6(null!);

    private void OnDragOver(object? sender, DragEventArgs e) =>
        e.DragEffects = e.DataTransfer.Contains(StepIndexFormat) ? DragDropEffects.Move : DragDropEffects.None;

    private void OnDragLeave(object? sender, DragEventArgs e) => e.DragEffects = DragDropEffects.None;
}
