using Avalonia.Media;
using Material.Icons;

namespace Synenia.App.Core.Models;

/// <summary>A recorded desktop process: its steps and how often it was replayed.</summary>
public sealed class ProcessDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public List<ProcessStep> Steps { get; set; } = new();
    public int ExecutionCount { get; set; }
}

/// <summary>One recorded action of a process.</summary>
public sealed class ProcessStep
{
    public int StepNumber { get; set; }
    public string Type { get; set; } = "";
    public string? Value { get; set; }
    public string? Target { get; set; }
}

/// <summary>A node of a process's flow view.</summary>
public sealed record FlowNode(int StepNumber, IBrush NodeColor, MaterialIconKind IconKind, string Label, string? Application, string? Description);
