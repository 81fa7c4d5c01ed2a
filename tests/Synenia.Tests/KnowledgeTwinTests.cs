/*
 * Exercises the knowledge twin page and the twin inspector over projects made by
 * GraphTests.NewProject and indexed before use. OpenProject builds a SidebarViewModel of its own,
 * so its project path leaves the app's shared sidebar untouched. NewTwinPageVm wires a
 * KnowledgeTwinPageViewModel from that sidebar and from services in the shared provider. Most
 * checks read view model state directly. A page is shown only where a binding, key handling or the
 * drop setting has to be seen. Routine files written into the storage folder are removed in
 * finally.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels.Pages;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.ViewModels;
using Synenia.Engine.Routines;

namespace Synenia.Tests;

public class KnowledgeTwinTests
{
    /// <summary>
    /// The notnull constraint matches the one on GetRequiredService.
    /// </summary>
    private static T Get<T>() where T : notnull => HeadlessApp.Services.GetRequiredService<T>();

    /// <summary>A sidebar of its own (the app's one is shared by all tests) with a new indexed project open.</summary>
    private static async Task<SidebarViewModel> OpenProject()
    {
        var project = GraphTests.NewProject();
        await Get<IndexingService>().IndexProjectAsync(project, false, CancellationToken.None);
        // The index is built before the sidebar is returned, so view models made from it find data
        // as soon as they are constructed.
        return new SidebarViewModel(Get<IFileDialogService>()) { CurrentProjectPath = project };
    }

    private static KnowledgeTwinPageViewModel NewTwinPageVm(SidebarViewModel sidebar) =>
        new(sidebar, Get<IndexingService>(), Get<ConfigurationService>(), Get<ProjectsViewModel>());

    [AvaloniaFact]
    public async Task Inspector_shows_live_counts_and_a_snapshot_diff_of_one_added_file()
    {
        var sidebar = await OpenProject();
        var project = sidebar.CurrentProjectPath!;
        var vm = new TwinInspectorViewModel(sidebar, Get<IndexingService>(), Get<IDispatcherService>(), Get<ConfigurationService>(), Get<RoutineEngine>());
        // NewProject writes five notes.
        Assert.Equal(5, vm.Live!.FileCount);
        Assert.True(vm.Live.EntityCount > 0);
        // The first snapshot is taken before the new file, the second after re-indexing.
        vm.CaptureSnapshotCommand.Execute(null);

        File.WriteAllText(Path.Combine(project, "epsilon.md"), "Eve joined the team, see [[alpha]]");
        await Get<IndexingService>().IndexProjectAsync(project, false, CancellationToken.None);
        vm.CaptureSnapshotCommand.Execute(null);

        // Rows are newest first: [1] is the older snapshot and [0] the newer, so five files going
        // to six reads +1.
        vm.SelectedBefore = vm.SnapshotRows[1];
        vm.SelectedAfter = vm.SnapshotRows[0];
        Assert.Equal("+1", vm.Diff!.FileDelta);
        Assert.Contains(vm.Diff.EntityLabelDeltas, d => d.Key == "Note");

        // Deleting a snapshot that is one side of the diff clears the diff.
        vm.DeleteSnapshotCommand.Execute(vm.SnapshotRows[0]);
        Assert.Single(vm.SnapshotRows);
        Assert.Null(vm.Diff);
    }

    [AvaloniaFact]
    public async Task Twin_page_search_selects_the_record_arrows_move_it_and_a_dropped_note_is_found()
    {
        var vm = NewTwinPageVm(await OpenProject());
        var page = new KnowledgeTwinPage { DataContext = vm };
        var window = new Window { Content = page };
        window.Show();
        // The page must accept drops. The dropped file itself is fed in through IngestFileAsync
        // below.
        Assert.True(DragDrop.GetAllowDrop(page));

        vm.SearchText = "cherries";
        vm.SearchCommand.Execute(null);
        // "cherries" occurs only in gamma.md, so its first chunk, gamma#0, is selected and its
        // triples have gamma as subject.
        Assert.Equal("gamma#0", vm.SelectedRow!.PageKey);
        Assert.Contains(vm.SelectedTriples, t => t.Subject == "gamma");

        vm.SearchText = "";
        vm.SearchCommand.Execute(null);
        var first = vm.SelectedRow;
        // Keys are raised on the page itself, so its handler moves the selection: Down goes to
        // Rows[1], and Up returns to the same row object.
        page.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Down });
        Assert.Same(vm.Rows[1], vm.SelectedRow);
        page.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Up });
        Assert.Same(first, vm.SelectedRow);

        var dropped = Path.Combine(Directory.CreateTempSubdirectory("synenia-drop-").FullName, "omega.md");
        File.WriteAllText(dropped, "walruses sunbathe on ice floes");
        // omega.md lies outside the project. After ingesting it, it is the only row matching its
        // word.
        await vm.IngestFileAsync(dropped);
        vm.SearchText = "walruses";
        vm.SearchCommand.Execute(null);
        Assert.Equal("omega#0", Assert.Single(vm.Rows).PageKey);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Docs_folder_becomes_a_twin_keeps_feedback_exports_a_bundle_and_archives_and_deletes()
    {
        var vm = NewTwinPageVm(new SidebarViewModel(Get<IFileDialogService>()));
        var docs = Directory.CreateTempSubdirectory("synenia-docs-").FullName;
        File.WriteAllText(Path.Combine(docs, "finding.md"), "# Slow builds\nBuilds take long.\nNext step: cache packages\n");
        // Setting the folder path turns the folder into a twin and lists its notes as entries.
        vm.KnowledgeFolderPath = docs;

        var card = Assert.Single(vm.Twins, t => t.Twin.Folder == docs);
        var entry = Assert.Single(vm.Entries);
        // The title comes from the heading and NextStep from the "Next step:" line.
        Assert.Equal(("Slow builds", "Next step: cache packages"), (entry.Title, entry.NextStep));
        vm.RecordFeedback(entry.Path, "up");
        // Clearing and setting the path again reloads the entries, so the impact shown comes from
        // stored feedback and not from the earlier entry object.
        vm.KnowledgeFolderPath = null;
        vm.KnowledgeFolderPath = docs;
        Assert.Equal("+1 / -0", Assert.Single(vm.Entries).Impact);

        // ExportBundleAsync returns a zip path. The using block closes the archive before the test
        // goes on.
        using (var zip = ZipFile.OpenRead((await vm.ExportBundleAsync())!))
            Assert.Contains(zip.Entries, e => e.Name == "finding.md");

        // The card's archive button reaches the page's command through its ItemsControl.
        var window = new Window { Content = new KnowledgeTwinPage { DataContext = vm } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The button is matched by its command and by == against the card object, so the template
        // must pass that same instance as its parameter.
        var archive = window.GetVisualDescendants().OfType<Button>().First(b => b.Command == vm.ArchiveCommand && b.CommandParameter == card);
        archive.Command!.Execute(archive.CommandParameter);
        window.Close();
        // Archiving keeps the twin listed but marks it inactive. Only delete removes it.
        Assert.False(Assert.Single(vm.Twins, t => t.Twin.Folder == docs).IsActive);
        vm.DeleteCommand.Execute(vm.Twins.Single(t => t.Twin.Folder == docs));
        Assert.DoesNotContain(vm.Twins, t => t.Twin.Folder == docs);
    }

    [AvaloniaFact]
    public async Task Inspector_counts_the_routines_a_graph_event_triggers()
    {
        var routine = Path.Combine(Get<ConfigurationService>().StoragePath, "routines", "on-new-entity.json");
        Directory.CreateDirectory(Path.GetDirectoryName(routine)!);
        // This routine fires on graph.entity.created. The one below has a null trigger and counts
        // as manual, so the expected count is 1.
        File.WriteAllText(routine, """{"id":"on-new-entity","name":"On new entity","version":"1.0","description":"","trigger":"graph.entity.created","steps":[]}""");
        // A null trigger counts as manual, as a missing one does.
        var manual = Path.Combine(Path.GetDirectoryName(routine)!, "null-trigger.json");
        File.WriteAllText(manual, """{"id":"null-trigger","name":"Null trigger","version":"1.0","description":"","trigger":null,"steps":[]}""");
        try
        {
            var vm = new TwinInspectorViewModel(await OpenProject(), Get<IndexingService>(), Get<IDispatcherService>(), Get<ConfigurationService>(), Get<RoutineEngine>());
            var window = new Window { Content = new TwinInspectorPage { DataContext = vm } };
            window.Show();
            Dispatcher.UIThread.RunJobs();
            // The count line is a TextBlock whose first Run is the localized label and whose last
            // Run is the value.
            var line = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Inlines?.OfType<Run>().FirstOrDefault()?.Text == L.GetString("Twin_GraphRoutines"));
            Assert.Equal("1", line.Inlines!.OfType<Run>().Last().Text);
            window.Close();
        }
        finally
        {
            // The files are removed even on failure, so later readers of the routines folder do
            // not see them.
            File.Delete(routine);
            File.Delete(manual);
        }
    }

    [AvaloniaFact]
    public void Docs_folder_picked_with_a_trailing_slash_is_one_twin_with_its_name_as_category()
    {
        var vm = NewTwinPageVm(new SidebarViewModel(Get<IFileDialogService>()));
        var docs = Directory.CreateTempSubdirectory("synenia-docs-").FullName;
        File.WriteAllText(Path.Combine(docs, "finding.md"), "# Slow builds\nBuilds take long.\n");
        var window = new Window { Content = new KnowledgeTwinPage { DataContext = vm } };
        window.Show();

        // The category shown is the folder's own name, even with a trailing slash.
        vm.KnowledgeFolderPath = docs + "/";
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Path.GetFileName(docs));
        vm.KnowledgeFolderPath = docs;
        // Setting the path without the slash must not add a second twin: exactly one twin's folder
        // starts with docs, and that folder equals docs.
        Assert.Equal(docs, Assert.Single(vm.Twins, t => t.Twin.Folder.StartsWith(docs)).Twin.Folder);
        vm.DeleteCommand.Execute(vm.Twins.Single(t => t.Twin.Folder == docs));
        window.Close();
    }
}
