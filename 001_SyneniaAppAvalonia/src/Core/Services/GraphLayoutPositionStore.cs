using System.Text.Json;
using Synenia.App.Core.Models;

namespace Synenia.App.Core.Services;

/// <summary>Keeps the positions of nodes the user dragged, per project, in .synenia/graph-positions.json.</summary>
public class GraphLayoutPositionStore
{
    private static string FileFor(string projectPath) => Path.Combine(projectPath, ".synenia", "graph-positions.json");

    private static Dictionary<string, double[]> Load(string projectPath)
    {
        var file = FileFor(projectPath);
        if (!File.Exists(file)) return new(StringComparer.OrdinalIgnoreCase);
        var map = JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(file));
        return new(map ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    public void ApplyTo(string projectPath, List<GraphNode> nodes)
    {
        var map = Load(projectPath);
        foreach (var node in nodes)
        {
            if (map.TryGetValue(node.Id, out var p) && p.Length == 2)
            {
                node.X = p[0];
                node.Y = p[1];
            }
        }
    }

    public void Save(string projectPath, string nodeId, double x, double y)
    {
        var map = Load(projectPath);
        map[nodeId] = new[] { x, y };
        var file = FileFor(projectPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(map));
    }
}
