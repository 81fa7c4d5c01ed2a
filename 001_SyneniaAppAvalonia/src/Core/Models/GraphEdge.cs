namespace Synenia.App.Core.Models;

/// <summary>A link between two graph nodes, by node id.</summary>
public class GraphEdge
{
    public string SourceId { get; set; } = "";
    public string TargetId { get; set; } = "";
}
