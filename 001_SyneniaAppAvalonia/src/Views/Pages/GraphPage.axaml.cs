/*
 * Shows the open project as a node-and-edge graph. ReloadGraph asks the app's GraphLayoutService
 * to build it, using the edge checkboxes, weight and similarity sliders, predicate box and layout
 * combo. It then lays saved node positions over the result, and ApplyFiltersAndPush hides orphans
 * if asked and sends the visible subset to the GraphViewControl. A DataContext change wires the
 * page to the sidebar's project path, so a project switch reloads the graph, watches the folder
 * and may start background indexing. Global indexing events arrive off the UI thread, so they are
 * posted to it to update a hint banner and to reload when a run completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Controls;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.ViewModels;
using Synenia.App.Avalonia.Views.Pages;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class GraphPage : UserControl
{
    private readonly ILogger _logger = Log.ForContext<GraphPage>();
    /// <summary>
    /// Last full build from ReloadGraph; refiltering, resimulation and the fallback counts all read
    /// from this cache.
    /// </summary>
    private List<GraphNode> _nodes = new();
    private List<GraphEdge> _edges = new();
    /// <summary>
    /// Saved positions are keyed by project path and node id; ApplyTo lays them over a node list
    /// and Save records one drag.
    /// </summary>
    private readonly GraphLayoutPositionStore _positionStore = new();
    /// <summary>
    /// ApplyFiltersAndPush runs on every refilter, so this flag keeps the drag handler from being
    /// attached more than once.
    /// </summary>
    private bool _nodeDragHooked;
    private DateTime _lastLiveReload = DateTime.MinValue;
    private bool _liveReloadPending;
    private System.IO.FileSystemWatcher? _projectWatcher;
    /// <summary>
    /// This flag survives DataContext changes, so repeated changes never stack a second set of
    /// indexer subscriptions.
    /// </summary>
    private bool _globalProgressHooked;
    private WikiLinkService? _wikiLinkServiceCache;
    /// <summary>
    /// The sidebar and handler are kept together so the exact delegate can be detached when the
    /// DataContext changes.
    /// </summary>
    private SidebarViewModel? _hookedSidebar;
    private System.ComponentModel.PropertyChangedEventHandler? _sidebarHandler;

    public GraphPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The control is looked up by name on each access, and any exception from FindControl becomes
    /// null, so callers must null-check it.
    /// </summary>
    private GraphViewControl? Graph
    {
        get
        {
            try { return this.FindControl<GraphViewControl>("GraphView"); }
            catch { return null; }
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the old sidebar first stops a stale view model from triggering reloads on
        // this page.
        if (_hookedSidebar is not null && _sidebarHandler is not null)
        {
            _hookedSidebar.PropertyChanged -= _sidebarHandler;
        }
        _hookedSidebar = null;
        _sidebarHandler = null;

        if (DataContext is MainWindowViewModel vm)
        {
            // Resolved once and captured by the handler below; if it is null, no automatic
            // indexing is started.
            var bg = (global::Avalonia.Application.Current as App)?.Services?.GetService<BackgroundIndexerService>();

            // The previous handler is removed on every DataContext change, so only one reload runs
            // per project switch.
            _sidebarHandler = (_, pe) =>
            {
                // Only a change of project path matters here; all other sidebar properties are
                // ignored.
                if (pe.PropertyName == nameof(SidebarViewModel.CurrentProjectPath))
                {
                    ReloadGraph();
                    var path = vm.Sidebar.CurrentProjectPath;
                    WatchProject(path);
                    // Indexing starts only for a non-empty path when the indexer exists and is
                    // idle, so a run already in progress is not restarted.
                    if (!string.IsNullOrEmpty(path) && bg is not null && !bg.IsRunning)
                    {
                        bg.Start(path);
                    }
                }
            };
            vm.Sidebar.PropertyChanged += _sidebarHandler;
            _hookedSidebar = vm.Sidebar;

            // Subscribe once to the global IndexingService so the hint
            // banner stays in sync without polling the per-page service.
            var globalIndexer = (global::Avalonia.Application.Current as App)?.Services?.GetService<IndexingService>();
            if (globalIndexer is not null && !_globalProgressHooked)
            {
                globalIndexer.Progress += OnGlobalIndexProgress;
                globalIndexer.StatusChanged += OnGlobalIndexStatusChanged;
                _globalProgressHooked = true;
            }

            // The project already open when the DataContext arrives raises no PropertyChanged, so
            // it is loaded here directly.
            ReloadGraph();

            // Auto-trigger background indexing if needed.
            var projectPath = vm.Sidebar.CurrentProjectPath;
            WatchProject(projectPath);
            if (!string.IsNullOrEmpty(projectPath) && bg is not null && !bg.IsRunning)
            {
                bg.Start(projectPath);
            }
        }
    }

    private void OnGlobalIndexProgress(Synenia.App.Core.Services.Knowledge.IndexProgress p)
    {
        // Progress events fire from a worker thread; hop on to the UI
        // thread before touching Avalonia controls.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The localized format receives the stage and the percent, so the banner text follows
            // each progress report.
            var text = Synenia.App.Core.Abstractions.L.GetString(
                "Graph_IndexProgress", p.Stage, p.Percent);
            ShowIndexHint(text);
        });
    }

    private void OnGlobalIndexStatusChanged(Synenia.App.Core.Services.Knowledge.IndexStatus s)
    {
        switch (s)
        {
            case Synenia.App.Core.Services.Knowledge.IndexStatus.Completed:
                // A finished run brings new entity, tag, relation and similarity edges.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(ReloadGraph);
                // goto case makes Completed fall through to Idle, so a finished run reloads and
                // also restores the banner; other statuses leave the banner untouched.
                goto case Synenia.App.Core.Services.Knowledge.IndexStatus.Idle;
            case Synenia.App.Core.Services.Knowledge.IndexStatus.Idle:
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => MaybeHideBanner());
                break;
        }
    }

    /// <summary>
    /// Pulls the current slider values into a forces snapshot, falling
    /// back to the app defaults when the controls are not wired.
    /// </summary>
    private GraphLayoutForces CurrentForces()
    {
        // Only repulsion and attraction come from sliders; the ideal distance is always the
        // default.
        return new GraphLayoutForces(
            RepulsionSlider?.Value ?? GraphLayoutForces.Default.Repulsion,
            AttractionSlider?.Value ?? GraphLayoutForces.Default.Attraction,
            GraphLayoutForces.Default.IdealDistance);
    }

    /// <summary>
    /// Mirrors the presentation sliders into the GraphViewControl so node size
    /// and label opacity stay in sync with the panel.
    /// </summary>
    private void ApplyPresentationSliders()
    {
        if (Graph is null) return;
        if (NodeSizeSlider is not null) Graph.NodeBaseSize = NodeSizeSlider.Value;
        // The label slider works in percent and the control takes a fraction, e.g. 75 becomes
        // 0.75.
        if (LabelOpacitySlider is not null) Graph.LabelOpacity = LabelOpacitySlider.Value / 100.0;
    }

    private void ReloadGraph()
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var path = vm.Sidebar.CurrentProjectPath;
        // With no project or no control, the cached lists are emptied and the status is
        // recomputed, which blanks it when no project is open.
        if (string.IsNullOrEmpty(path) || Graph is null)
        {
            _nodes.Clear();
            _edges.Clear();
            Graph?.SetGraph(_nodes, _edges);
            UpdateStatus();
            return;
        }

        try
        {
            var svc = (global::Avalonia.Application.Current as App)?.Services?.GetService<GraphLayoutService>();
            // If the layout service is missing, the current graph stays on screen unchanged.
            if (svc is null) return;

            // Weight sliders are truncated to int, with defaults of 2 and 0.6 when a slider is
            // missing. Blank predicate text means null and trimmed text otherwise. Layout index 1
            // selects RadialByLabel, and any other index, including none, selects Force.
            var (nodes, edges) = svc.BuildGraph(
                path,
                IncludeEntityEdgesCheckBox?.IsChecked == true,
                (int)(MinEntityWeightSlider?.Value ?? 2),
                IncludeTagEdgesCheckBox?.IsChecked == true,
                (int)(MinTagWeightSlider?.Value ?? 2),
                IncludeRelationEdgesCheckBox?.IsChecked == true,
                string.IsNullOrWhiteSpace(PredicateFilterBox?.Text) ? null : PredicateFilterBox!.Text!.Trim(),
                IncludeSimilarityEdgesCheckBox?.IsChecked == true,
                MinSimilaritySlider?.Value ?? 0.6,
                CurrentForces(),
                LayoutCombo?.SelectedIndex == 1
                    ? GraphLayoutService.LayoutMode.RadialByLabel
                    : GraphLayoutService.LayoutMode.Force,
                IncludeIntegrationSourcesCheckBox?.IsChecked == true);

            _nodes = nodes;
            _edges = edges;

            // Apply saved positions last so manual drags survive re-simulation.
            _positionStore.ApplyTo(path, _nodes);

            ApplyPresentationSliders();
            ApplyFiltersAndPush();

            if (Graph is not null)
            {
                // The notice appears only when the service rendered fewer nodes than it found,
                // e.g. "5,000" of "12,000" with N0 grouping; null clears it.
                Graph.Notice = svc.LastGraphTotalNodes > svc.LastGraphRenderedNodes
                    ? L.GetString(
                        "Graph_CappedNotice",
                        svc.LastGraphRenderedNodes.ToString("N0"),
                        svc.LastGraphTotalNodes.ToString("N0"))
                    : null;
            }
        }
        catch (Exception ex)
        {
            // A failed build is only logged, so the previously pushed graph stays visible.
            _logger.Warning(ex, "Failed to build graph for {Path}", path);
        }
    }

    private void ApplyFiltersAndPush()
    {
        // "!= false" counts an unset or missing checkbox as on, so orphans are shown by default.
        var includeOrphans = IncludeOrphansCheckBox?.IsChecked != false;
        var visibleNodes = includeOrphans
            ? _nodes
            : _nodes.Where(n => n.LinkCount > 0).ToList();
        // Ids are matched ignoring case, so an edge endpoint that differs from its node id only by
        // case still counts as visible.
        var keepIds = visibleNodes.Select(n => n.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An edge is kept only when both endpoints are visible, so hidden nodes never leave edges
        // pointing at nothing.
        var visibleEdges = _edges.Where(e => keepIds.Contains(e.SourceId) && keepIds.Contains(e.TargetId)).ToList();

        // Re-apply presentation sliders before pushing so node size and
        // label opacity track the current slider positions.
        ApplyPresentationSliders();

        if (Graph is not null && !_nodeDragHooked)
        {
            Graph.NodePositionChanged += OnNodePositionChanged;
            _nodeDragHooked = true;
        }

        Graph?.SetGraph(visibleNodes, visibleEdges);
        UpdateStatus(visibleNodes.Count, visibleEdges.Count);

        // Show or hide the index hint banner based on whether the graph has
        // nodes but no edges.
        UpdateIndexHint(visibleNodes.Count, visibleEdges.Count);
    }

    private void UpdateIndexHint(int nodeCount, int edgeCount)
    {
        if (IndexHintBanner is null) return;
        var anyEdgeToggleOn =
            IncludeEntityEdgesCheckBox?.IsChecked == true ||
            IncludeTagEdgesCheckBox?.IsChecked == true ||
            IncludeRelationEdgesCheckBox?.IsChecked == true;

        // With 40 nodes, no edges and tag edges on, the banner shows; the similarity toggle is not
        // part of this check.
        IndexHintBanner.IsVisible = nodeCount > 0 && edgeCount == 0 && anyEdgeToggleOn;
    }

    /// <summary>
    /// Null counts fall back to the full cached lists, as in the empty-project path of ReloadGraph.
    /// </summary>
    private void UpdateStatus(int? nodeCount = null, int? edgeCount = null)
    {
        if (GraphStatusText is null) return;
        // The status is blank whenever no project is open, whatever the counts are.
        if (DataContext is not MainWindowViewModel vm || !vm.Sidebar.IsProjectOpen)
        {
            GraphStatusText.Text = "";
            return;
        }
        var n = nodeCount ?? _nodes.Count;
        var e = edgeCount ?? _edges.Count;
        GraphStatusText.Text = L.GetString("Graph_Status", n, e);
    }

    private void RefreshGraph_Click(object? sender, RoutedEventArgs e)
    {
        ReloadGraph();
    }

    private void ReindexClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var path = vm.Sidebar.CurrentProjectPath;
        if (string.IsNullOrEmpty(path)) return;

        var bg = (global::Avalonia.Application.Current as App)?.Services?.GetService<BackgroundIndexerService>();
        if (bg is null) return;

        // A second start is refused while indexing runs; the user gets a hint instead.
        if (bg.IsRunning)
        {
            ShowIndexHint(L.GetString("Graph_IndexAlreadyRunning"));
            return;
        }

        _logger.Information("Manual re-index queued for {Path}", path);
        ShowIndexHint(L.GetString("Graph_IndexStarting"));
        // A manual start passes force: true, unlike the automatic starts made on DataContext or
        // project change.
        bg.Start(path, force: true);
    }

    private void ShowIndexHint(string text)
    {
        if (IndexHintBanner is null || IndexHintText is null) return;
        IndexHintBanner.IsVisible = true;
        IndexHintText.Text = text;
    }

    private void MaybeHideBanner()
    {
        if (IndexHintBanner is null || IndexHintText is null) return;
        // The hint text goes back to its resource, and visibility is then recomputed from the full
        // cached counts rather than the filtered ones.
        WithResource(IndexHintText, TextBlock.TextProperty, "Graph_IndexHint");
        UpdateIndexHint(_nodes.Count, _edges.Count);
    }

    /// <summary>
    /// This only refilters the cached lists; no rebuild happens.
    /// </summary>
    private void FilterChanged(object? sender, RoutedEventArgs e)
    {
        ApplyFiltersAndPush();
    }

    private void EntityEdgesChanged(object? sender, RoutedEventArgs e)
    {
        ReloadGraph();
    }

    private void IntegrationSourcesChanged(object? sender, RoutedEventArgs e)
    {
        ReloadGraph();
    }

    private void MinEntityWeightChanged(object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (MinEntityWeightLabel is not null)
            MinEntityWeightLabel.Text = ((int)e.NewValue).ToString();
        // The graph rebuilds only while entity edges are on; otherwise the new weight is read on
        // the next rebuild anyway.
        if (IncludeEntityEdgesCheckBox?.IsChecked == true)
            ReloadGraph();
    }

    private void TagEdgesChanged(object? sender, RoutedEventArgs e)
    {
        ReloadGraph();
    }

    private void RelationEdgesChanged(object? sender, RoutedEventArgs e)
    {
        ReloadGraph();
    }

    private void SimilarityEdgesChanged(object? sender, RoutedEventArgs e)
    {
        ReloadGraph();
    }

    private void LayoutChanged(object? sender, SelectionChangedEventArgs e)
    {
        // An empty graph skips the rebuild, e.g. before any project has loaded.
        if (_nodes.Count == 0) return;
        ReloadGraph();
    }

    private void MinSimilarityChanged(object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (MinSimilarityLabel is not null)
            MinSimilarityLabel.Text = e.NewValue.ToString("0.00");

        if (IncludeSimilarityEdgesCheckBox?.IsChecked == true)
            ReloadGraph();
    }

    private void PredicateFilterKeyUp(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        // Rebuilding only on Enter, and only with relation edges on, avoids a rebuild on every
        // keystroke.
        if (e.Key == global::Avalonia.Input.Key.Enter && IncludeRelationEdgesCheckBox?.IsChecked == true)
            ReloadGraph();
    }

    private void MinTagWeightChanged(object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (MinTagWeightLabel is not null)
            MinTagWeightLabel.Text = ((int)e.NewValue).ToString();
        if (IncludeTagEdgesCheckBox?.IsChecked == true)
            ReloadGraph();
    }

    private void NodeSizeChanged(object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (NodeSizeLabel != null) NodeSizeLabel.Text = ((int)e.NewValue).ToString();
        ApplyPresentationSliders();
    }

    private void LabelOpacityChanged(object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (LabelOpacityLabel != null) LabelOpacityLabel.Text = ((int)e.NewValue) + "%";
        ApplyPresentationSliders();
    }

    /// <summary>
    /// Forces are collected on every slider move but only fed into the next
    /// re simulate. Avoids the Graph jumping on each pixel drag.
    /// </summary>
    private void ForcesChanged(object? sender, global::Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Forces take effect on the next Re Simulate press. The slider value
        // is read fresh inside ResimulateClick via CurrentForces.
    }

    private void ResimulateClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var path = vm.Sidebar.CurrentProjectPath;
        if (string.IsNullOrEmpty(path)) return;

        var svc = (global::Avalonia.Application.Current as App)?.Services?.GetService<GraphLayoutService>();
        if (svc is null) return;

        // This runs 200 steps on the cached lists without rebuilding them, then reapplies saved
        // positions so dragged nodes keep their place.
        svc.RunSimulation(_nodes, _edges, 200, CurrentForces());
        _positionStore.ApplyTo(path, _nodes);
        ApplyFiltersAndPush();
    }

    private void OnNodePositionChanged(GraphNode node)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        var path = vm.Sidebar.CurrentProjectPath;
        // Without an open project there is no key to store under, so the drag is not saved.
        if (string.IsNullOrEmpty(path)) return;
        _positionStore.Save(path, node.Id, node.X, node.Y);
    }

    private void SearchTextChanged(object? sender, global::Avalonia.Controls.TextChangedEventArgs e)
    {
        ApplySearchHighlight();
    }

    private void SearchBoxKeyUp(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        // Enter runs the highlight again on top of the run made on each text change.
        if (e.Key == global::Avalonia.Input.Key.Enter) ApplySearchHighlight();
    }
}
