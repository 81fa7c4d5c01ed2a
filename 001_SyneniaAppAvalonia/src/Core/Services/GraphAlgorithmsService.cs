using Synenia.App.Core.Models;

namespace Synenia.App.Core.Services;

/// <summary>Search, shortest path, neighbourhood, components and hub ranking over the project graph.</summary>
public class GraphAlgorithmsService
{
    /// <summary>
    /// Edges are undirected. Ids compare ignoring case, so "A" and "a" are one node. Edges with an
    /// unknown end are dropped, and parallel edges repeat a neighbour.
    /// </summary>
    private static Dictionary<string, List<string>> Adjacency(List<GraphNode> nodes, List<GraphEdge> edges)
    {
        var adj = nodes.GroupBy(n => n.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var e in edges)
        {
            if (!adj.ContainsKey(e.SourceId) || !adj.ContainsKey(e.TargetId)) continue;
            adj[e.SourceId].Add(e.TargetId);
            adj[e.TargetId].Add(e.SourceId);
        }
        return adj;
    }

    /// <summary>
    /// For duplicate ids the first node wins.
    /// </summary>
    private static Dictionary<string, GraphNode> ById(List<GraphNode> nodes) =>
        nodes.GroupBy(n => n.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    public List<GraphNode> Search(List<GraphNode> nodes, string query)
    {
        // A blank query returns nothing, not every node.
        if (string.IsNullOrWhiteSpace(query)) return new();
        var q = query.Trim();
        return nodes.Where(n => n.Label.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || n.Id.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public List<GraphNode> ShortestPath(List<GraphNode> nodes, List<GraphEdge> edges, string fromId, string toId)
    {
        var adj = Adjacency(nodes, edges);
        var byId = ById(nodes);
        // Breadth-first, so the path has the fewest edges and includes both ends. fromId equal to
        // toId gives one node; unknown or unreachable ends give an empty list.
        if (!adj.ContainsKey(fromId) || !adj.ContainsKey(toId)) return new();
        var prev = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) { [fromId] = null };
        var queue = new Queue<string>();
        queue.Enqueue(fromId);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            if (string.Equals(cur, toId, StringComparison.OrdinalIgnoreCase))
            {
                var path = new List<GraphNode>();
                for (string? at = cur; at != null; at = prev[at]) path.Add(byId[at]);
                path.Reverse();
                return path;
            }
            foreach (var next in adj[cur])
            {
                if (prev.ContainsKey(next)) continue;
                prev[next] = cur;
                queue.Enqueue(next);
            }
        }
        return new();
    }

    public List<GraphNode> NeighborsWithin(List<GraphNode> nodes, List<GraphEdge> edges, string nodeId, int maxDistance)
    {
        var adj = Adjacency(nodes, edges);
        var byId = ById(nodes);
        if (!adj.ContainsKey(nodeId)) return new();
        var dist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { [nodeId] = 0 };
        var queue = new Queue<string>();
        queue.Enqueue(nodeId);
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            // Nodes at maxDistance are kept but not expanded; a maxDistance of 0 or less returns
            // just the start node.
            if (dist[cur] >= maxDistance) continue;
            foreach (var next in adj[cur])
            {
                if (dist.ContainsKey(next)) continue;
                dist[next] = dist[cur] + 1;
                queue.Enqueue(next);
            }
        }
        return dist.Keys.Select(k => byId[k]).ToList();
    }

    public List<IReadOnlyList<GraphNode>> ConnectedComponents(List<GraphNode> nodes, List<GraphEdge> edges)
    {
        var adj = Adjacency(nodes, edges);
        var byId = ById(nodes);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<IReadOnlyList<GraphNode>>();
        // Iterative, so deep graphs can't overflow the call stack. Each node is marked on push and
        // added once, and isolated nodes form single-node components.
        foreach (var start in adj.Keys)
        {
            if (!seen.Add(start)) continue;
            var component = new List<GraphNode>();
            var stack = new Stack<string>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                component.Add(byId[cur]);
                foreach (var next in adj[cur])
                    if (seen.Add(next)) stack.Push(next);
            }
            result.Add(component);
        }
        // Largest first; the sort is stable, so equal sizes keep discovery order.
        return result.OrderByDescending(c => c.Count).ToList();
    }

    public List<(GraphNode Node, int Degree)> RankByDegree(List<GraphNode> nodes, List<GraphEdge> edges, int top)
    {
        var adj = Adjacency(nodes, edges);
        var byId = ById(nodes);
        // Parallel edges count twice, and isolated nodes are left out. A top of 0 or less gives an
        // empty list.
        return adj.Select(kv => (Node: byId[kv.Key], Degree: kv.Value.Count))
            .Where(t => t.Degree > 0)
            .OrderByDescending(t => t.Degree)
            .Take(top)
            .ToList();
    }
}
