/*
 * Exercises the workspace's side tools on a folder opened by ProjectsTests.Open. These are version
 * control, trash, revisions, outline and backlinks, the switcher and palette, the front matter
 * grid, scaffolding and templates, the graph, file viewers, PDF sealing and image paste. Outside
 * pieces run locally: the git command line in the temporary folder, a trust authority server on a
 * free loopback port, and the headless clipboard. Results that arrive asynchronously are awaited
 * by polling loops that run the UI queue between short delays. The loops have a fixed bound, so a
 * failure ends in an assertion rather than a hang.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;
using TrustStub;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Synenia.App.Core.Models;

namespace Synenia.Tests;

/// <summary>The projects workspace's tools on the page and view model the app shows.</summary>
public class ProjectsToolsTests
{
    /// <summary>
    /// Runs git in dir and blocks until it exits. Each argument goes through ArgumentList, so
    /// values containing spaces need no quoting. Output and error are redirected.
    /// </summary>
    private static void Git(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        p.WaitForExit();
    }

    [AvaloniaFact]
    public async Task Git_panel_stages_a_changed_file_commits_it_and_shows_it_in_the_log()
    {
        var (window, _, vm, dir) = ProjectsTests.Open();
        // The repository is created after the project is already open, and the panel reads it when
        // toggled. A local user identity is set so git can make the commit.
        Git(dir, "init", "-q");
        Git(dir, "config", "user.email", "t@example.org");
        Git(dir, "config", "user.name", "Tester");
        await vm.ToggleGitPanelCommand.ExecuteAsync(null);
        // In a repository with no commits yet, beta.md is listed among the unstaged files.
        Assert.Contains(vm.GitUnstagedFiles, f => f.FilePath == "beta.md");
        await vm.GitStageFileCommand.ExecuteAsync(vm.GitUnstagedFiles.First(f => f.FilePath == "beta.md"));
        Assert.Equal("beta.md", Assert.Single(vm.GitStagedFiles).FilePath);
        vm.GitCommitMessage = "Add beta";
        await vm.GitCommitCommand.ExecuteAsync(null);
        // The log holds exactly one commit, carrying the message just entered, and the staged list
        // is empty afterwards.
        Assert.Equal("Add beta", Assert.Single(vm.GitCommits).Message);
        Assert.Empty(vm.GitStagedFiles);

        // A change made after the commit shows up only after a refresh. Staging and then unstaging
        // it leaves the staged list empty again.
        File.AppendAllText(Path.Combine(dir, "beta.md"), "more\n");
        await vm.GitRefreshCommand.ExecuteAsync(null);
        await vm.GitStageFileCommand.ExecuteAsync(vm.GitUnstagedFiles.First(f => f.FilePath == "beta.md"));
        await vm.GitUnstageFileCommand.ExecuteAsync(vm.GitStagedFiles[0]);
        Assert.Empty(vm.GitStagedFiles);
        window.Close();
    }

    [AvaloniaFact]
    public void A_deleted_file_is_listed_in_the_trash_and_restored()
    {
        var (window, _, vm, dir) = ProjectsTests.Open();
        // Deleting moves beta.md to the trash entry, which records its full original path.
        // Restoring brings its content back, empties the trash list and puts the file back in the
        // tree.
        vm.DeleteSelectedCommand.Execute(vm.FileTree.First(i => i.Name == "beta.md"));
        vm.ToggleTrashPanelCommand.Execute(null);
        var item = Assert.Single(vm.TrashItems);
        Assert.Equal(Path.Combine(dir, "beta.md"), item.OriginalPath);
        vm.RestoreTrashItemCommand.Execute(item);
        Assert.Contains("zebra", File.ReadAllText(Path.Combine(dir, "beta.md")));
        Assert.Empty(vm.TrashItems);
        Assert.Contains(vm.FileTree, i => i.Name == "beta.md");
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_saved_file_keeps_its_earlier_version_as_a_revision_to_restore()
    {
        var (window, _, vm, dir) = ProjectsTests.Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        // Setting EditorContent replaces the note's text. The save keeps the earlier text as the
        // single revision. Restoring it brings zebra back in both the file and the editor, and the
        // count of 2 shows the restore adds a revision of its own.
        vm.EditorContent = "# Beta\nrewritten\n";
        await vm.SaveFileCommand.ExecuteAsync(null);
        vm.ToggleRevisionsCommand.Execute(null);
        vm.RestoreRevisionCommand.Execute(Assert.Single(vm.Revisions));
        Assert.Contains("zebra", File.ReadAllText(Path.Combine(dir, "beta.md")));
        Assert.Contains("zebra", vm.EditorContent);
        Assert.Equal(2, vm.Revisions.Count);
        window.Close();
    }

    [AvaloniaFact]
    public void The_outline_lists_headings_and_a_backlink_opens_the_linking_note()
    {
        var (window, _, vm, dir) = ProjectsTests.Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        Assert.Equal(("Beta", 1, 1), (vm.OutlineItems[0].Text, vm.OutlineItems[0].Level, vm.OutlineItems[0].Line));
        var backlink = Assert.Single(vm.Backlinks);
        Assert.Equal("See [[beta]]. #draft", backlink.Context);
        vm.NavigateToBacklinkCommand.Execute(backlink);
        Assert.Equal("alpha.md", vm.CurrentFileName);
        // In alpha.md the outline holds only the Alpha heading; the title in front matter adds no
        // entry.
        Assert.Equal(["Alpha"], vm.OutlineItems.Select(o => o.Text));
        window.Close();
    }

    [AvaloniaFact]
    public void Quick_switcher_opens_a_file_by_part_of_its_name_and_the_palette_runs_a_command()
    {
        var (window, page, vm, _) = ProjectsTests.Open();
        // Ctrl+O, raised as a KeyDown on the page, opens the quick switcher. The query "gram"
        // matches only Program.cs, by part of its name, and selecting it closes the switcher.
        page.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.O, KeyModifiers = KeyModifiers.Control });
        Assert.True(vm.IsQuickSwitcherOpen);
        vm.QuickSwitcherQuery = "gram";
        vm.QuickSwitcherSelectCommand.Execute(Assert.Single(vm.QuickSwitcherResults));
        Assert.Equal("Program.cs", vm.CurrentFileName);
        Assert.False(vm.IsQuickSwitcherOpen);

        vm.ToggleCommandPaletteCommand.Execute(null);
        // The palette is searched by the label of the command whose shortcut is Ctrl+E, so the
        // test does not depend on that label's wording. Running the first filtered entry turns the
        // preview on.
        vm.CommandPaletteQuery = vm.PaletteCommands.First(c => c.Shortcut == "Ctrl+E").Label;
        vm.ExecuteCommandCommand.Execute(vm.FilteredPaletteCommands[0]);
        Assert.True(vm.IsPreviewVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Editing_a_frontmatter_value_rewrites_the_header()
    {
        var (window, page, vm, dir) = ProjectsTests.Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "alpha.md"));
        Dispatcher.UIThread.RunJobs();
        // The page shows one DataGrid for the front matter. Row 0 holds the title and column 1 is
        // the cell being edited.
        var grid = page.GetVisualDescendants().OfType<DataGrid>().Single();
        grid.SelectedIndex = 0;
        grid.CurrentColumn = grid.Columns[1];
        grid.BeginEdit();
        Dispatcher.UIThread.RunJobs();
        var box = grid.GetVisualDescendants().OfType<TextBox>().Single();
        box.Text = "Omega";
        // Raising LostFocus commits the cell edit. That rewrites the header inside EditorContent
        // while the body stays, and the save then writes it to disk.
        box.RaiseEvent(new FocusChangedEventArgs(InputElement.LostFocusEvent));
        Assert.StartsWith("---\ntitle: Omega\n---\n# Alpha\n", vm.EditorContent);
        await vm.SaveFileCommand.ExecuteAsync(null);
        Assert.StartsWith("---\ntitle: Omega\n---\n", File.ReadAllText(Path.Combine(dir, "alpha.md")));
        window.Close();
    }

    [AvaloniaFact]
    public void A_book_workspace_is_scaffolded_and_a_template_makes_a_note()
    {
        var (window, _, vm, _) = ProjectsTests.Open();
        // A separate new folder is set up as a Book workspace. The book title defaults to the
        // folder's name, and chapters/Chapter 1.md is created.
        var dir = Directory.CreateTempSubdirectory("synenia-book-").FullName;
        vm.CreateWorkspace(vm.WorkspaceTypes.First(t => t.Id == "Book"), dir);
        Assert.True(vm.IsBookProject);
        Assert.Equal(Path.GetFileName(dir), vm.LoadBookConfig().Title);
        Assert.True(File.Exists(Path.Combine(dir, "chapters", "Chapter 1.md")));

        // A Templates folder with one file gives exactly one template name. The note made from it
        // has {{title}} filled with new-file.
        Directory.CreateDirectory(Path.Combine(dir, "Templates"));
        File.WriteAllText(Path.Combine(dir, "Templates", "Meeting.md"), "# {{title}}\n");
        vm.ToggleTemplatePickerCommand.Execute(null);
        vm.CreateFromTemplateCommand.Execute(Assert.Single(vm.TemplateNames));
        Assert.Equal("# new-file\n", File.ReadAllText(vm.CurrentFilePath!));
        window.Close();
    }

    [AvaloniaFact]
    public void The_graph_links_notes_and_a_node_click_opens_the_note()
    {
        var (window, _, vm, dir) = ProjectsTests.Open();
        // The graph has two nodes for the two notes, with Program.cs not among them. Its one edge
        // goes from alpha.md to beta.md by full path. Clicking the beta node opens that note and
        // hides the graph.
        vm.ToggleGraphViewCommand.Execute(null);
        Assert.Equal(2, vm.GraphNodes.Count);
        var edge = Assert.Single(vm.GraphEdges);
        Assert.Equal((Path.Combine(dir, "alpha.md"), Path.Combine(dir, "beta.md")), (edge.SourceId, edge.TargetId));
        vm.GraphNodeClickedCommand.Execute(vm.GraphNodes.First(n => n.Label == "beta"));
        Assert.Equal("beta.md", vm.CurrentFileName);
        Assert.False(vm.IsGraphViewVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_canvas_board_is_saved_and_xml_html_and_excel_files_show_their_views()
    {
        var (window, page, vm, dir) = ProjectsTests.Open();
        // This board uses a Cards list rather than the nodes-and-edges shape used in
        // ProjectsTests. A card added through CanvasData appears in the file after the save.
        File.WriteAllText(Path.Combine(dir, "board.canvas"), "{\"Cards\":[{\"Text\":\"one\"}]}");
        File.WriteAllText(Path.Combine(dir, "data.xml"), "<root a=\"1\"><item>x</item></root>");
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "board.canvas"));
        Assert.True(vm.ShowCanvas);
        vm.CanvasData!.Cards.Add(new CanvasCard { Text = "two" });
        await vm.SaveCanvasAsync();
        Assert.Contains("two", File.ReadAllText(Path.Combine(dir, "board.canvas")));

        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "data.xml"));
        // The tree view of data.xml gives one root with its attribute summary, and the text of its
        // child item.
        vm.ShowXmlTreeCommand.Execute(null);
        var root = Assert.Single(vm.XmlNodes);
        Assert.Equal(("root", "a=\"1\"", "x"), (root.Name, root.AttributeSummary, root.Children[0].TextValue));

        File.WriteAllText(Path.Combine(dir, "page.html"), "<html><body><h1>Hello</h1><p>World</p></body></html>");
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "page.html"));
        // The rendered view fills XmlRenderHost later, so the loop waits up to 50 rounds of 20 ms
        // for its ScrollViewer.
        vm.ShowXmlRenderedCommand.Execute(null);
        var host = page.FindControl<ContentControl>("XmlRenderHost")!;
        for (var i = 0; i < 50 && host.Content is not ScrollViewer; i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        // Each block becomes a SelectableTextBlock. Its text is read from Text or, when Text is
        // null, joined from its Run inlines.
        Assert.Equal(["Hello", "World"], ((StackPanel)((ScrollViewer)host.Content!).Content!).Children.OfType<SelectableTextBlock>().Select(t => t.Text ?? string.Concat(t.Inlines!.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text))));

        // ClosedXML writes a sheet with only cell B2 set. B2 then shows up at Rows[0][0], so the
        // view's rows and columns start at the sheet's first used cell.
        using (var book = new ClosedXML.Excel.XLWorkbook())
        {
            book.AddWorksheet("Costs").Cell("B2").Value = "pen";
            book.SaveAs(Path.Combine(dir, "costs.xlsx"));
        }
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "costs.xlsx"));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("Costs", "pen"), (vm.ExcelSheets[0].Name, vm.ExcelSheets[0].Rows[0][0]));
        // The value must also show as a TextBlock inside the page's sheet grid control.
        Assert.Contains(page.GetVisualDescendants().OfType<App.Avalonia.Views.Controls.ExcelSheetGridControl>()
            .SelectMany(g => g.GetVisualDescendants().OfType<TextBlock>()), t => t.Text == "pen");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Sealing_the_open_pdf_from_the_page_stores_the_authority_receipt()
    {
        var (window, page, vm, dir) = ProjectsTests.Open();
        // A listener on port 0 gets a free port from the OS. The port is read, then released for
        // the authority server to bind.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var authority = new TrustStubServer(port, Path.Combine(dir, ".authority"));
        authority.Start();
        // The trust layer is pointed at that server before it is enabled. The seal panel for the
        // open PDF stays hidden until the layer is on.
        HeadlessApp.Services.GetRequiredService<ConfigurationService>().UpdateSetting("SwissTrustLayer:BaseUrl", authority.BaseUrl);
        var trust = HeadlessApp.Services.GetRequiredService<SwissTrustLayerSettingsViewModel>();
        var pdf = Path.Combine(dir, "letter.pdf");
        File.WriteAllText(pdf, "%PDF-1.4 letter");
        vm.OpenFileByPathCommand.Execute(pdf);
        var panel = page.FindControl<StackPanel>("SealActivePdfPanel")!;
        Assert.False(panel.IsEffectivelyVisible);
        trust.IsEnabled = true;
        try
        {
            Assert.True(panel.IsEffectivelyVisible);
            // Clicking the panel's first button seals the PDF. The receipt lands at the path
            // ReceiptPath gives for a timestamp. The loop waits up to 100 × 20 ms for it to
            // contain the file's lowercase SHA-256 hex digest, then checks for a token field.
            panel.Children.OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var receipt = TrustLayerService.ReceiptPath(pdf, "timestamp");
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(pdf))).ToLowerInvariant();
            for (var i = 0; i < 100 && !(File.Exists(receipt) && File.ReadAllText(receipt).Contains(hash)); i++)
            {
                await Task.Delay(20);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Contains("\"token\"", File.ReadAllText(receipt));
        }
        finally
        {
            // The layer is switched off again even when an assertion fails, because the settings
            // view model is shared.
            trust.IsEnabled = false;
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_pasted_png_is_stored_next_to_the_note_and_linked()
    {
        var (window, page, vm, dir) = ProjectsTests.Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        // A clipboard item in the image/png platform format is pasted into the Markdown source
        // editor with Ctrl+V raised as a KeyDown.
        var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.Create(DataFormat.CreateBytesPlatformFormat("image/png"), new byte[] { 137, 80, 78, 71 }));
        await window.Clipboard!.SetDataAsync(transfer);
        page.FindControl<AvaloniaEdit.TextEditor>("MarkdownSourceEditor")!.RaiseEvent(
            new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.V, KeyModifiers = KeyModifiers.Control });
        // Waits until the editor text holds an image link. The image is saved in the note's folder
        // under a paste-*.png name, and the note ends with a link to that bare file name.
        for (var i = 0; i < 50 && !vm.EditorContent!.Contains("![", StringComparison.Ordinal); i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
        var image = Assert.Single(Directory.GetFiles(dir, "paste-*.png"));
        Assert.EndsWith($"]({Path.GetFileName(image)})\n", vm.EditorContent);
        window.Close();
    }
}
