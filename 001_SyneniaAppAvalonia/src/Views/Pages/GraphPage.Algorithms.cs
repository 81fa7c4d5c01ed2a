/*
 * Keeps the graph page in step with the note files on disk, and runs search and graph algorithms
 * over the loaded nodes and edges. A file watcher passes changes through the UI dispatcher into a
 * throttled reload. That reload clears the link service cache and then rebuilds the graph. Search
 * and the algorithms get GraphAlgorithmsService from the app's service provider. They mark
 * matching nodes through IsHighlighted on the shared _nodes list and ask the graph control to
 * redraw. Algorithm runs also write a localized summary into the result label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class GraphPage : UserControl
{
    /// <summary>
    /// Minimum gap between two live reloads, used by OnProjectFileChanged to work out how long a
    /// new reload must wait.
    /// </summary>
    private static readonly TimeSpan LiveReloadCooldown = TimeSpan.FromMilliseconds(1200);

    /// <summary>Watches the open project's note files (the types the graph indexes), so a note added, changed, renamed or deleted shows in the graph.</summary>
    private void WatchProject(string? path)
    {
        // The previous watcher is disposed first, so switching projects stops its events; if the
        // new path is empty or missing, the page is left with no watcher at all.
        _projectWatcher?.Dispose();
        _projectWatcher = null;
        if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path)) return;
        _projectWatcher = new System.IO.FileSystemWatcher(path) { IncludeSubdirectories = true };
        // Each indexed note extension becomes one wildcard pattern, "*" followed by the extension,
        // so other file types raise no events.
        foreach (var extension in WikiLinkService.NoteExtensions) _projectWatcher.Filters.Add("*" + extension);
        _projectWatcher.Created += OnProjectFileChanged;
        _projectWatcher.Changed += OnProjectFileChanged;
        _projectWatcher.Deleted += OnProjectFileChanged;
        _projectWatcher.Renamed += OnProjectFileChanged;
        // Raising is enabled only after all handlers are attached.
        _projectWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Reloads at most once per cooldown: a change within it is taken up by one reload when it ends.
    /// The watcher raises its events on a worker thread, so the work is posted to the page's own dispatcher.
    /// </summary>
    private void OnProjectFileChanged(object sender, System.IO.FileSystemEventArgs e) => Dispatcher.Post(() =>
    {
        // While a reload is already scheduled, further changes are dropped, because that scheduled
        // reload will pick them up.
        if (_liveReloadPending) return;
        _liveReloadPending = true;
        // Example: last reload at T, change at T+0.5 s gives a wait of 0.7 s; a change at T+2 s
        // gives a negative wait, so the reload runs after 1 ms.
        var wait = _lastLiveReload + LiveReloadCooldown - DateTime.Now;
        DispatcherTimer.RunOnce(() =>
        {
            // The flag is cleared and the time stamped before reloading, so a change raised during
            // the reload schedules a fresh one.
            _liveReloadPending = false;
            _lastLiveReload = DateTime.Now;
            HandleFileChanged();
        }, wait > TimeSpan.Zero ? wait : TimeSpan.FromMilliseconds(1));
    });

    private void HandleFileChanged()
    {
        // The service is resolved once and kept; if it cannot be found, the cache step is skipped
        // but the graph still reloads.
        _wikiLinkServiceCache ??= (Application.Current as App)?.Services?.GetService<WikiLinkService>();
        _wikiLinkServiceCache?.InvalidateCache();
        ReloadGraph();
    }

    // ── Suchhighlight ─────────────────────────────────────────────────────────

    private void ApplySearchHighlight()
    {
        var algo = (Application.Current as App)?.Services?.GetService<GraphAlgorithmsService>();
        if (algo == null) return;
        var query = SearchBox?.Text ?? string.Empty;
        var hits = algo.Search(_nodes, query);
        // Hits are compared by id ignoring case, and every node not among them is unmarked.
        var hitIds = new HashSet<string>(hits.Select(h => h.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var n in _nodes) n.IsHighlighted = hitIds.Contains(n.Id);
        // A blank query empties the label instead of showing a hit count.
        if (SearchResultLabel != null)
            SearchResultLabel.Text = string.IsNullOrWhiteSpace(query)
                ? string.Empty
                : L.GetString("Graph_SearchHits", hits.Count);
        Graph?.InvalidateVisual();
    }

    // ── Algorithmen ───────────────────────────────────────────────────────────

    private void AlgorithmChanged(object? sender, SelectionChangedEventArgs e)
    {
        // With no nodes loaded, nothing changes, not even panel visibility.
        if (_nodes.Count == 0) return;
        // Index map: 0 clears highlights, 1 shows the shortest path panel, 2 the neighbors panel,
        // 3 runs components at once, 4 runs hubs at once; a missing combo counts as 0.
        var idx = AlgorithmCombo?.SelectedIndex ?? 0;
        if (ShortestPathPanel != null) ShortestPathPanel.IsVisible = idx == 1;
        if (NeighborsPanel != null) NeighborsPanel.IsVisible = idx == 2;
        if (AlgorithmResultLabel != null) AlgorithmResultLabel.Text = string.Empty;
        if (idx == 3) RunComponents();
        else if (idx == 4) RunHubs();
        else if (idx == 0) ClearAlgorithmHighlight();
    }

    private void RunShortestPathClick(object? sender, RoutedEventArgs e)
    {
        var algo = (Application.Current as App)?.Services?.GetService<GraphAlgorithmsService>();
        if (algo == null) return;
        var fromId = ResolveNodeId(PathFromBox?.Text);
        var toId = ResolveNodeId(PathToBox?.Text);
        if (fromId == null || toId == null)
        {
            SetAlgorithmResult(L.GetString("Graph_NodeNotFound"));
            return;
        }
        var path = algo.ShortestPath(_nodes, _edges, fromId, toId);
        // An empty list means no route exists, so old highlights are removed as well.
        if (path.Count == 0)
        {
            SetAlgorithmResult(L.GetString("Graph_NoPath"));
            ClearAlgorithmHighlight();
            return;
        }
        HighlightSet(path);
        // The path lists nodes, so its step count is one less; a four-node path reports 3 steps.
        SetAlgorithmResult(L.GetString("Graph_PathLength", path.Count - 1, path.Count));
    }

    private void RunNeighborsClick(object? sender, RoutedEventArgs e)
    {
        var algo = (Application.Current as App)?.Services?.GetService<GraphAlgorithmsService>();
        if (algo == null) return;
        var nodeId = ResolveNodeId(NeighborsStartBox?.Text);
        if (nodeId == null)
        {
            SetAlgorithmResult(L.GetString("Graph_NodeNotFound"));
            return;
        }
        // The slider value is truncated toward zero, and 2 is used when the slider is absent.
        int maxDist = (int)(MaxDistanceSlider?.Value ?? 2);
        var result = algo.NeighborsWithin(_nodes, _edges, nodeId, maxDist);
        HighlightSet(result);
        SetAlgorithmResult(L.GetString("Graph_NeighborsCount", result.Count, maxDist));
    }

    private void RunComponents()
    {
        var algo = (Application.Current as App)?.Services?.GetService<GraphAlgorithmsService>();
        if (algo == null) return;
        var components = algo.ConnectedComponents(_nodes, _edges);
        // Only the first component returned is highlighted and sized; with no components, nothing
        // is highlighted and the size shown is 0.
        var largest = components.FirstOrDefault();
        HighlightSet(largest ?? Array.Empty<GraphNode>());
        SetAlgorithmResult(L.GetString("Graph_ComponentsResult", components.Count, largest?.Count ?? 0));
    }

    private void RunHubs()
    {
        var algo = (Application.Current as App)?.Services?.GetService<GraphAlgorithmsService>();
        if (algo == null) return;
        // At most ten nodes are ranked and highlighted.
        var hubs = algo.RankByDegree(_nodes, _edges, 10);
        HighlightSet(hubs.Select(h => h.Node));
        var best = hubs.FirstOrDefault();
        // On an empty ranking, FirstOrDefault yields a default tuple whose Node is null, so the
        // label is blanked.
        SetAlgorithmResult(best.Node != null
            ? L.GetString("Graph_HubsResult", hubs.Count, best.Node.Label, best.Degree)
            : string.Empty);
    }

    private void MaxDistanceChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (MaxDistanceLabel != null)
            MaxDistanceLabel.Text = ((int)e.NewValue).ToString();
    }

    private string? ResolveNodeId(string? text)
    {
        // An exact id match, ignoring case, wins. Otherwise the first node in _nodes whose id
        // contains the text is used, so "net" can resolve to "Network".
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        var exact = _nodes.FirstOrDefault(n => string.Equals(n.Id, t, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact.Id;
        return _nodes.FirstOrDefault(n => n.Id.Contains(t, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    private void HighlightSet(IEnumerable<GraphNode> hits)
    {
        // Replaces the whole highlight state: nodes not in hits are unmarked.
        var ids = new HashSet<string>(hits.Select(h => h.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var n in _nodes) n.IsHighlighted = ids.Contains(n.Id);
        Graph?.InvalidateVisual();
    }

    private void ClearAlgorithmHighlight()
    {
        foreach (var n in _nodes) n.IsHighlighted = false;
        Graph?.InvalidateVisual();
    }

    private void SetAlgorithmResult(string text)
    {
        if (AlgorithmResultLabel != null) AlgorithmResultLabel.Text = text;
    }
}
