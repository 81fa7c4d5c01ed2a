using System.Collections.ObjectModel;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;
using Newtonsoft.Json;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>Process recorder page: recorded processes, recording and replay state, the step editor and the flow view.</summary>
public partial class ProcessesViewModel : ObservableObject
{
    private const string SettingKey = "Processes:Items";

    /// <summary>The drag data of a step row in the step editor: the step's index.</summary>
    public static readonly DataFormat<string> StepIndexFormat = DataFormat.CreateStringApplicationFormat("process-step-index");

    private readonly ConfigurationService _config;
    private readonly IDesktopInputDevice _device;
    private readonly IDispatcherService _dispatcher;
    private ProcessDefinition? _editing;
    private ProcessDefinition? _recording;
    private CancellationTokenSource? _replayCts;

    public ProcessesViewModel(ConfigurationService config, IDesktopInputDevice device, IDispatcherService dispatcher)
    {
        _config = config;
        _device = device;
        _dispatcher = dispatcher;
        LoadProcesses();
    }

    /// <summary>Pause between two replayed steps, so the target application can follow.</summary>
    public TimeSpan ReplayStepDelay { get; set; } = TimeSpan.FromMilliseconds(300);

    /// <summary>The step the pointer is over while a step is dragged; a drop moves the dragged step to its place.</summary>
    public ProcessStep? DropTargetStep { get; set; }

    public ObservableCollection<ProcessDefinition> Processes { get; } = new();
    public ObservableCollection<ProcessStep> EditSteps { get; } = new();
    public ObservableCollection<FlowNode> FlowNodes { get; } = new();

    public bool IsRecordingAvailable => _device.IsAvailable;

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

    [RelayCommand]
    private void StartRecording()
    {
        if (string.IsNullOrWhiteSpace(NewProcessName) || IsRecording) return;
        var recording = _recording = new ProcessDefinition { Name = NewProcessName.Trim(), Description = NewProcessDescription };
        IsNewRecordingDialogOpen = false;
        ErrorMessage = null;
        IsRecording = true;
        RecordingStatusText = $"{recording.Name}: 0 steps";
        _device.StartCapture(input =>
        {
            int count;
            lock (recording.Steps)
            {
                recording.Steps.Add(new ProcessStep { StepNumber = recording.Steps.Count + 1, Type = input.Type, Value = input.Value, Target = input.Target });
                count = recording.Steps.Count;
            }
            _dispatcher.RunOnUI(() => { if (_recording == recording) RecordingStatusText = $"{recording.Name}: {count} steps"; });
        });
    }

    [RelayCommand]
    private void StopRecording()
    {
        if (_recording is not { } recording) return;
        _device.StopCapture();
        _recording = null;
        IsRecording = false;
        if (recording.Steps.Count == 0)
        {
            ErrorMessage = "No input was recorded.";
            return;
        }
        Processes.Add(recording);
        Save();
    }

    /// <summary>Sends the process's steps to the input device in order, with progress; Stop cancels.</summary>
    [RelayCommand]
    private async Task ReplayProcess(ProcessDefinition process)
    {
        if (IsReplaying || process.Steps.Count == 0) return;
        using var cts = _replayCts = new CancellationTokenSource();
        IsReplaying = true;
        ReplayTotalSteps = process.Steps.Count;
        ReplayProgress = ReplayCurrentStep = 0;
        try
        {
            for (var i = 0; i < process.Steps.Count; i++)
            {
                var step = process.Steps[i];
                ReplayCurrentStep = i + 1;
                ReplayStatusText = $"{process.Name}: {step.Type} {step.Target}";
                if (i > 0) await Task.Delay(ReplayStepDelay, cts.Token);
                await _device.SendAsync(new InputEvent(step.Type, step.Value, step.Target), cts.Token);
                ReplayProgress = 100.0 * (i + 1) / process.Steps.Count;
            }
            process.ExecutionCount++;
            if (Processes.IndexOf(process) is var index and >= 0) Processes[index] = process;
            Save();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsReplaying = false;
            _replayCts = null;
        }
    }

    [RelayCommand]
    private void StopReplay() => _replayCts?.Cancel();

    /// <summary>A dragged step dropped on another step of the editor takes that step's place.</summary>
    [RelayCommand]
    private void StepDrop(IDataTransfer data)
    {
        if (!int.TryParse(data.TryGetValue(StepIndexFormat), out var from) || from < 0 || from >= EditSteps.Count
            || DropTargetStep is not { } target || EditSteps.IndexOf(target) is not (>= 0 and var to) || to == from)
            return;
        EditSteps.Move(from, to);
        Renumber();
    }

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
        // The flow view draws a connector above every node but the one numbered 0, so nodes count from 0.
        for (var i = 0; i < process.Steps.Count; i++)
            FlowNodes.Add(new FlowNode(i, Brushes.SteelBlue, MaterialIconKind.RayStartArrow, process.Steps[i].Type, process.Steps[i].Target, process.Steps[i].Value));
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
