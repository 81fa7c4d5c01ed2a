namespace Synenia.App.Core.Models;

/// <summary>One note of the project graph with its layout position.</summary>
public class GraphNode
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public int LinkCount { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public bool IsHighlighted { get; set; }
}
