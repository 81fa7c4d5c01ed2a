/*
 * Checks the knowledge graph page, and the indexing behind it, against small sets of notes written
 * to temp folders. NewProject writes four notes linked in a chain plus one unlinked note. Open
 * hosts a GraphPage in its own window with the shared MainWindowViewModel as DataContext, and
 * waits for BackgroundIndexerService to go idle before returning. Drawn reads GraphViewControl's
 * private node list by reflection, so the tests see what is laid out rather than what is bound.
 * Tests that change the sidebar's project path put the old path back in finally, because that view
 * model is shared.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Controls;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Knowledge;

namespace Synenia.Tests;

public class GraphTests
{
    /// <summary>Four notes linked in a chain by [[wiki links]] (a-b-c-d) and one orphan.</summary>
    internal static string NewProject()
    {
        var dir = Directory.CreateTempSubdirectory("synenia-graph-").FullName;
        // Links run alpha to beta, beta to alpha and gamma, gamma to delta, and delta to gamma,
        // which is three distinct pairs. lonely.md has none. The status therefore reads 5 nodes
        // and 3 links.
        File.WriteAllText(Path.Combine(dir, "alpha.md"), "apples grow here, see [[beta]]");
        File.WriteAllText(Path.Combine(dir, "beta.md"), "bananas ripen slowly, back to [[alpha]] and on to [[gamma]]");
        File.WriteAllText(Path.Combine(dir, "gamma.md"), "cherries taste sweet, next [[delta]]");
        File.WriteAllText(Path.Combine(dir, "delta.md"), "dates keep well, [[gamma]]");
        File.WriteAllText(Path.Combine(dir, "lonely.md"), "zebra quartz xylophone");
        return dir;
    }

    internal static void WaitForIndexer()
    {
        var bg = HeadlessApp.Services.GetRequiredService<BackgroundIndexerService>();
        // Polls up to 200 times at 25 ms, at most about five seconds, then runs UI jobs so results
        // posted by the indexer reach the page. It returns after the limit even if the indexer is
        // still running.
        for (var i = 0; i < 200 && bg.IsRunning; i++) Thread.Sleep(25);
        Dispatcher.UIThread.RunJobs();
    }

    private static List<GraphNode> Drawn(GraphViewControl view) =>
        (List<GraphNode>)typeof(GraphViewControl).GetField("_nodes", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;

    private static (Window Window, GraphPage Page) Open(MainWindowViewModel vm)
    {
        var page = new GraphPage();
        var window = new Window { Width = 900, Height = 700, Content = page };
        window.Show();
        page.DataContext = vm;
        Dispatcher.UIThread.RunJobs();
        WaitForIndexer();
        return (window, page);
    }

    /// <summary>
    /// Raises Click without pointer input. It works on the CheckBox too, since CheckBox derives
    /// from Button, but raising the event does not toggle the box itself.
    /// </summary>
    private static void Click(Control control) => control.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Graph_page_draws_the_notes_filters_orphans_finds_a_path_and_keeps_a_dragged_node()
    {
        var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var before = vm.Sidebar.CurrentProjectPath;
        // Pointing the shared sidebar at a new folder is what makes the graph page load that
        // folder.
        vm.Sidebar.CurrentProjectPath = NewProject();
        try
        {
            var (window, page) = Open(vm);
            var view = page.FindControl<GraphViewControl>("GraphView")!;
            Assert.Equal(5, Drawn(view).Count);
            // The status is the localized Graph_Status format filled with node and link counts,
            // built through the local L helper.
            Assert.Equal(L("5", "3"), page.FindControl<TextBlock>("GraphStatusText")!.Text);

            var orphans = page.FindControl<CheckBox>("IncludeOrphansCheckBox")!;
            // IsChecked is set first and Click raised after it, so the handler sees the box
            // already unchecked.
            orphans.IsChecked = false;
            Click(orphans);
            // Only the orphan drops out, so 5 nodes become 4.
            Assert.Equal(4, Drawn(view).Count);
            Assert.DoesNotContain(Drawn(view), n => n.Id == "lonely");

            // The second algorithm entry is chosen. The check below looks only at the highlighted
            // path.
            page.FindControl<ComboBox>("AlgorithmCombo")!.SelectedIndex = 1;
            page.FindControl<TextBox>("PathFromBox")!.Text = "alpha";
            page.FindControl<TextBox>("PathToBox")!.Text = "gamma";
            Click(page.FindControl<StackPanel>("ShortestPathPanel")!.GetLogicalDescendants().OfType<Button>().First());
            // alpha reaches gamma only through beta, so exactly these three nodes are highlighted.
            // Order makes the check independent of drawing order.
            Assert.Equal(new[] { "alpha", "beta", "gamma" }, Drawn(view).Where(n => n.IsHighlighted).Select(n => n.Id).Order());

            // Drag delta by 60 px; its new place is saved and comes back when the page opens again.
            var delta = Drawn(view).Single(n => n.Id == "delta");
            // ToScreen is private and maps a node to the control's coordinates. TranslatePoint
            // then maps those to window coordinates for the pointer events.
            var screen = (Point)typeof(GraphViewControl).GetMethod("ToScreen", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, new object[] { delta })!;
            var at = view.TranslatePoint(screen, window)!.Value;
            var start = (delta.X, delta.Y);
            // Down, move by (60, 40) and up at that same point form a drag. The node's coordinates
            // after release must differ from where it started.
            window.MouseDown(at, MouseButton.Left);
            window.MouseMove(at + new Point(60, 40));
            window.MouseUp(at + new Point(60, 40), MouseButton.Left);
            var (x, y) = (delta.X, delta.Y);
            Assert.NotEqual(start, (x, y));
            window.Close();

            // A second page opened on the same view model must read the saved position back
            // exactly.
            var (window2, page2) = Open(vm);
            var again = Drawn(page2.FindControl<GraphViewControl>("GraphView")!).Single(n => n.Id == "delta");
            Assert.Equal((x, y), (again.X, again.Y));
            window2.Close();
        }
        finally
        {
            vm.Sidebar.CurrentProjectPath = before;
        }
    }

    /// <summary>
    /// The helper is named L like the localization class, so that class is written here with its
    /// full namespace.
    /// </summary>
    private static string L(string nodes, string links) => Synenia.App.Core.Abstractions.L.GetString("Graph_Status", nodes, links);

    [AvaloniaFact]
    public async Task Index_holds_tags_entities_relations_and_embeddings_the_graph_joins_notes_by()
    {
        var dir = Directory.CreateTempSubdirectory("synenia-index-").FullName;
        // ann.md has two tags, a capitalised two-word name and a key:: value line that becomes a
        // relation. acme.md shares both tags, and other.md shares nothing.
        File.WriteAllText(Path.Combine(dir, "ann.md"), "# Ann\nAnn met Bob Smith at the fair. #people #fair\nworks_at:: acme\n");
        File.WriteAllText(Path.Combine(dir, "acme.md"), "A company. #people #fair\n");
        File.WriteAllText(Path.Combine(dir, "other.md"), "nothing shared\n");
        var indexing = HeadlessApp.Services.GetRequiredService<IndexingService>();
        await indexing.IndexProjectAsync(dir, force: false, CancellationToken.None);

        var ann = indexing.Load(dir).Files.Single(f => f.Id == "ann");
        // Assert.Equal compares the arrays in order, so tags keep the order in which they appear.
        Assert.Equal(new[] { "people", "fair" }, ann.Tags);
        Assert.Contains(new IndexedEntity("Bob Smith", "Name"), ann.Entities);
        Assert.Equal(new IndexedRelation("ann", "works_at", "acme"), Assert.Single(ann.Relations));
        // The single chunk's embedding has the service's fixed EmbeddingSize.
        Assert.Equal(IndexingService.EmbeddingSize, ann.Chunks.Single().Embedding.Length);

        var graph = HeadlessApp.Services.GetRequiredService<GraphLayoutService>();
        // Only the tag switch, the relation switch and the predicate vary between calls; every
        // other argument stays fixed.
        GraphEdge[] Edges(bool tags, bool relations, string? predicate) =>
            graph.BuildGraph(dir, false, 2, tags, 2, relations, predicate, false, 0.6, GraphLayoutForces.Default,
                GraphLayoutService.LayoutMode.Force, false).Edges.ToArray();
        // Tags alone give one edge, between ann and acme. The works_at predicate gives the one
        // relation edge, and a predicate that no note uses gives none.
        Assert.Single(Edges(true, false, null));
        Assert.Single(Edges(false, true, "works_at"));
        Assert.Empty(Edges(false, true, "lives_in"));
    }

    [AvaloniaFact]
    public async Task Note_added_while_the_graph_is_open_appears_without_a_re_index()
    {
        var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var before = vm.Sidebar.CurrentProjectPath;
        vm.Sidebar.CurrentProjectPath = NewProject();
        try
        {
            var (window, page) = Open(vm);
            var view = page.FindControl<GraphViewControl>("GraphView")!;
            // A .txt note: the watcher follows every note type the graph indexes, not only .md.
            File.WriteAllText(Path.Combine(vm.Sidebar.CurrentProjectPath, "epsilon.txt"), "elderberries, see [[alpha]]");
            // Polls up to 50 times with 100 ms waits, about five seconds, running UI jobs until
            // the new node is drawn.
            for (var i = 0; i < 50 && !Drawn(view).Any(n => n.Id == "epsilon"); i++)
            {
                await Task.Delay(100);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Contains(Drawn(view), n => n.Id == "epsilon");
            // epsilon links to alpha, so the counts go from 5 and 3 to 6 and 4.
            Assert.Equal(L("6", "4"), page.FindControl<TextBlock>("GraphStatusText")!.Text);
            window.Close();
        }
        finally
        {
            vm.Sidebar.CurrentProjectPath = before;
        }
    }

    [AvaloniaFact]
    public async Task Indexer_keeps_a_capitalised_word_out_of_the_link_after_it()
    {
        var dir = Directory.CreateTempSubdirectory("synenia-index-").FullName;
        File.WriteAllText(Path.Combine(dir, "note.md"), "We met. See [[Alpha]] and [[Bob Smith]].\n");
        var indexing = HeadlessApp.Services.GetRequiredService<IndexingService>();
        await indexing.IndexProjectAsync(dir, force: false, CancellationToken.None);

        var entities = indexing.Load(dir).Files.Single().Entities;
        // The order matters: the name found in the text comes first, then one Note entity per link
        // in order. The two-word link is counted both as a Name and as a Note, and "See" must not
        // join Alpha into a longer name.
        Assert.Equal([new IndexedEntity("Bob Smith", "Name"), new IndexedEntity("Alpha", "Note"), new IndexedEntity("Bob Smith", "Note")], entities);
    }
}
