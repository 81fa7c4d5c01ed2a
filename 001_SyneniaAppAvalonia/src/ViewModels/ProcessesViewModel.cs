using System.Collections.ObjectModel;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Newtonsoft.Json;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>Process recorder page: recorded processes, recording and replay state, the step editor and the flow view.</summary>
public partial class ProcessesViewModel : ObservableObject
{
    private const string SettingKey = "Processes:Items";
    private readonly ConfigurationService _config;
    private ProcessDefinition? _editing;

    public ProcessesViewModel(ConfigurationService config) => _config = config;

    public ObservableCollection<ProcessDefinition> Processes { get; } = new();
    public ObservableCollection<ProcessStep> EditSteps { get; } = new();
    public ObservableCollection<FlowNode> FlowNodes { get; } = new();

    public bool IsRecordingAvailable => OperatingSystem.IsWindows();

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isRecording;
    [ObservableProperty] private string _recordingStatusText = "";
    [ObservableProperty] private bool _isReplaying;
    [ObservableProperty] private string _replayStatusText = "";
    [ObservableProperty] private double _replayProgress;
    [ObservableProperty] private int _replayCurrentStep;
    [ObservableProperty] private int _replayTotalSteps;
    [ObservableProperty] private bool _isNewRecordingDialogOpen;
    [ObservableProperty] private string _newProcessName = "";
    [ObservableProperty] private string _newProcessDescription = "";
    [ObservableProperty] private bool _isEditDialogOpen;
    [ObservableProperty] private string _editProcessName = "";
    [ObservableProperty] private string _editProcessDescription = "";
    [ObservableProperty] private bool _isFlowViewOpen;
    [ObservableProperty] private ProcessDefinition? _flowProcess;

    [RelayCommand]
    private void LoadProcesses()
    {
        IsLoading = true;
        Processes.Clear();
        var json = _config.GetSetting(SettingKey);
        if (!string.IsNullOrWhiteSpace(json))
            foreach (var process in JsonConvert.DeserializeObject<List<ProcessDefinition>>(json) ?? new())
                Processes.Add(process);
        IsLoading = false;
    }

    [RelayCommand]
    private void ShowNewRecordingDialog()
    {
        NewProcessName = NewProcessDescription = "";
        IsNewRecordingDialogOpen = true;
    }

    [RelayCommand]
    private void CancelNewRecording() => IsNewRecordingDialogOpen = false;

    [RelayCommand] private Task StartRecording() => throw new NotImplementedException();
    [RelayCommand] private Task StopRecording() => throw new NotImplementedException();
    [RelayCommand] private Task ReplayProcess(ProcessDefinition process) => throw new NotImplementedException();
    [RelayCommand] private Task StopReplay() => throw new NotImplementedException();
    [RelayCommand] private void StepDrop(IDataTransfer data) => throw new NotImplementedException();

    [RelayCommand]
    private void OpenEditDialog(ProcessDefinition process)
    {
        _editing = process;
        EditProcessName = process.Name;
        EditProcessDescription = process.Description ?? "";
        EditSteps.Clear();
        foreach (var step in process.Steps)
            EditSteps.Add(new ProcessStep { StepNumber = step.StepNumber, Type = step.Type, Value = step.Value, Target = step.Target });
        IsEditDialogOpen = true;
    }

    [RelayCommand]
    private void CloseEditDialog() => IsEditDialogOpen = false;

    [RelayCommand]
    private void SaveProcess()
    {
        if (_editing is null) return;
        _editing.Name = EditProcessName.Trim();
        _editing.Description = EditProcessDescription;
        _editing.Steps = EditSteps.ToList();
        Processes[Processes.IndexOf(_editing)] = _editing;
        IsEditDialogOpen = false;
        Save();
    }

    [RelayCommand]
    private void MoveStepUp(ProcessStep step) => MoveStep(step, -1);

    [RelayCommand]
    private void MoveStepDown(ProcessStep step) => MoveStep(step, 1);

    [RelayCommand]
    private void DeleteStep(ProcessStep step)
    {
        EditSteps.Remove(step);
        Renumber();
    }

    [RelayCommand]
    private void DeleteProcess(ProcessDefinition process)
    {
        Processes.Remove(process);
        Save();
    }

    [RelayCommand]
    private void OpenFlowView(ProcessDefinition process)
    {
        FlowProcess = process;
        FlowNodes.Clear();
        foreach (var step in process.Steps)
            FlowNodes.Add(new FlowNode(step.StepNumber, Brushes.SteelBlue, MaterialIconKind.RayStartArrow, step.Type, step.Target, step.Value));
        IsFlowViewOpen = true;
    }

    [RelayCommand]
    private void CloseFlowView() => IsFlowViewOpen = false;

    private void MoveStep(ProcessStep step, int delta)
    {
        var index = EditSteps.IndexOf(step);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= EditSteps.Count) return;
        EditSteps.Move(index, target);
        Renumber();
    }

    private void Renumber()
    {
        var steps = EditSteps.ToList();
        EditSteps.Clear();
        for (var i = 0; i < steps.Count; i++)
        {
            steps[i].StepNumber = i + 1;
            EditSteps.Add(steps[i]);
        }
    }

    private void Save() => _config.UpdateSetting(SettingKey, JsonConvert.SerializeObject(Processes.ToList()));
}
