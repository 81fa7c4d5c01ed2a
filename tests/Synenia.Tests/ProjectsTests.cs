/*
 * Drives the projects workspace end to end in a headless Avalonia app. The shared Open helper
 * writes a temporary folder with two Markdown notes and a C# file, shows the main window, moves to
 * the Projects page and opens the folder. Each test then works through the returned page and view
 * model. Some tests call view-model commands directly, while others click real buttons with Tap so
 * bindings and templates take part. The page's view model shares its file tree with the sidebar
 * view model from the same service container. Dispatcher.UIThread.RunJobs follows changes whose UI
 * work is queued, so assertions see the settled state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Controls;
using Synenia.App.Avalonia.Views.Controls.WysiwygEditor;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Models;
using Synenia.App.Core.ViewModels;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;

namespace Synenia.Tests;

/// <summary>The projects workspace as the app joins it: the shell, the Projects page and its view model.</summary>
public class ProjectsTests
{
    /// <summary>Makes a project folder with two notes and a C# file, shows the main window on the Projects page and opens the folder.</summary>
    internal static (MainWindow Window, ProjectsPage Page, ProjectsViewModel Vm, string Dir) Open()
    {
        // Each call makes a fresh temporary folder, so tests share no files. alpha.md carries
        // front matter, a [[beta]] link and the #draft tag, which the link, backlink, tag and
        // rename tests rely on. beta.md holds the word zebra that the search tests look for.
        var dir = Directory.CreateTempSubdirectory("synenia-project-").FullName;
        File.WriteAllText(Path.Combine(dir, "alpha.md"), "---\ntitle: Alpha\n---\n# Alpha\nSee [[beta]]. #draft\n");
        File.WriteAllText(Path.Combine(dir, "beta.md"), "# Beta\nThe word zebra lives here.\n");
        File.WriteAllText(Path.Combine(dir, "Program.cs"), "class Program { }\n");
        // The shell view model comes from the shared container. Tests later fetch the sidebar and
        // other services from that container and expect them to reflect this shell's state.
        var shell = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        // Runs the queued UI work so the window is laid out before navigation starts.
        Dispatcher.UIThread.RunJobs();
        // Projects is the first item, selected at start under the chat surface: another page first, then Projects.
        shell.SelectedNavigationItem = shell.NavigationItems.First(n => n.Page == NavigationPage.Settings);
        shell.SelectedNavigationItem = shell.NavigationItems.First(n => n.Page == NavigationPage.Projects);
        // The first-run overlay (shown while onboarding is not finished) is put away, so clicks reach the page.
        shell.Onboarding.IsOpen = false;
        // Lets the page switch finish before CurrentPageView is read.
        Dispatcher.UIThread.RunJobs();
        // Assert.IsType both checks and casts. The view model is taken from the page's DataContext
        // rather than the container, so tests act on exactly what the page binds to.
        var page = Assert.IsType<ProjectsPage>(shell.CurrentPageView);
        var vm = (ProjectsViewModel)page.DataContext!;
        // Opens the folder by path with no picker dialog. The RunJobs that follows flushes any UI
        // work the opening queues.
        vm.OpenProject(dir);
        Dispatcher.UIThread.RunJobs();
        return (window, page, vm, dir);
    }

    /// <summary>
    /// Gives only the top-level item names, in their shown order, which the assertions compare as
    /// exact lists.
    /// </summary>
    private static List<string> TreeNames(ProjectsViewModel vm) => vm.FileTree.Select(i => i.Name).ToList();

    [AvaloniaFact]
    public void Opening_a_folder_lists_it_in_both_trees_and_the_recent_list()
    {
        // Opening puts the folder first in the recent list. Closing empties the tree and shows the
        // dashboard. Reopening from the recent entry brings back all three files before that entry
        // is removed.
        var (window, _, vm, dir) = Open();
        Assert.Equal(["alpha.md", "beta.md", "Program.cs"], TreeNames(vm));
        // Assert.Same requires the sidebar to hold the very same collection object, so tree
        // changes made through the page appear in the sidebar too.
        Assert.Same(vm.FileTree, HeadlessApp.Services.GetRequiredService<SidebarViewModel>().FileTree);
        Assert.Equal(dir, vm.RecentProjects[0].Path);
        vm.CloseProjectCommand.Execute(null);
        Assert.True(vm.IsDashboardVisible);
        Assert.Empty(vm.FileTree);
        vm.OpenRecentProjectCommand.Execute(vm.RecentProjects[0]);
        Assert.Equal(3, vm.FileTree.Count);
        vm.RemoveRecentProjectCommand.Execute(vm.RecentProjects[0]);
        Assert.DoesNotContain(vm.RecentProjects, p => p.Path == dir);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Files_open_in_tabs_with_their_editor_and_an_edit_is_saved()
    {
        var (window, page, vm, dir) = Open();
        // Setting SelectedFile opens the file in a tab. A Markdown note selects the WYSIWYG
        // editor, and its freshly opened tab has no unsaved changes.
        vm.SelectedFile = vm.FileTree.First(i => i.Name == "alpha.md");
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.ShowWysiwyg);
        Assert.False(vm.OpenTabs[0].HasUnsavedChanges);
        // Index 2 is checked to be Program.cs before it is used, so a change in tree order fails
        // here instead of opening some other file.
        Assert.Equal("Program.cs", Path.GetFileName(vm.FileTree[2].FullPath));
        vm.SelectedFile = vm.FileTree[2];
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.ShowCodeEditor);
        Assert.Equal(["alpha.md", "Program.cs"], vm.OpenTabs.Select(t => t.FileName));

        var editor = page.FindControl<TextEditor>("CodeEditor")!;
        Assert.Equal("class Program { }\n", editor.Document.Text);
        // Inserting into the AvaloniaEdit document, as typing would, must mark the second tab
        // dirty. The word count of 6 matches the whitespace-separated tokens of the edited text:
        // //, note, class, Program, { and }.
        editor.Document.Insert(0, "// note\n");
        Assert.True(vm.OpenTabs[1].HasUnsavedChanges);
        Assert.Equal(6, vm.WordCount);
        // The save writes the edited text to disk and clears the tab's dirty flag.
        await vm.SaveFileCommand.ExecuteAsync(null);
        Assert.Equal("// note\nclass Program { }\n", File.ReadAllText(Path.Combine(dir, "Program.cs")));
        Assert.False(vm.OpenTabs[1].HasUnsavedChanges);

        // Closing the active second tab leaves alpha.md as the current file.
        await vm.CloseTabCommand.ExecuteAsync(vm.OpenTabs[1]);
        Assert.Equal("alpha.md", vm.CurrentFileName);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Search_finds_a_word_and_its_hit_opens_the_file()
    {
        var (window, _, vm, _) = Open();
        vm.SearchQuery = "zebra";
        await vm.SearchCommand.ExecuteAsync(null);
        var hit = Assert.Single(vm.SearchResults);
        Assert.Equal((2, "The word zebra lives here."), (hit.Line, hit.Context));
        vm.OpenSearchResultCommand.Execute(hit);
        Assert.Equal("beta.md", vm.CurrentFileName);
        window.Close();
    }

    [AvaloniaFact]
    public void Rename_rewrites_links_and_delete_goes_to_trash_until_undone()
    {
        var (window, _, vm, dir) = Open();
        // beta.md is opened first, so the rename must also update its open tab.
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        vm.RenameSelectedCommand.Execute(vm.FileTree.First(i => i.Name == "beta.md"));
        vm.RenameText = "gamma.md";
        // Confirming renames the file on disk and rewrites alpha.md's [[beta]] to [[gamma]], the
        // new name without its .md extension.
        vm.ConfirmRenameCommand.Execute(null);
        Assert.Equal(["alpha.md", "gamma.md", "Program.cs"], TreeNames(vm));
        Assert.Contains("[[gamma]]", File.ReadAllText(Path.Combine(dir, "alpha.md")));
        Assert.Equal("gamma.md", vm.CurrentFileName);

        // Deleting removes gamma.md from the tree and closes its tab. The undo that follows brings
        // the file back on disk.
        vm.DeleteSelectedCommand.Execute(vm.FileTree.First(i => i.Name == "gamma.md"));
        Assert.Equal(["alpha.md", "Program.cs"], TreeNames(vm));
        Assert.DoesNotContain(vm.OpenTabs, t => t.FileName == "gamma.md");
        vm.UndoLastActionCommand.Execute(null);
        Assert.True(File.Exists(Path.Combine(dir, "gamma.md")));
        window.Close();
    }

    [AvaloniaFact]
    public void A_tag_filters_the_tree_and_clicking_it_again_clears_the_filter()
    {
        var (window, _, vm, _) = Open();
        // Only alpha.md carries a tag, so there is one tag, draft, with a count of 1.
        var tag = Assert.Single(vm.Tags);
        Assert.Equal(("draft", 1), (tag.Name, tag.Count));
        // FilterByTag works as a toggle. Running it with the same tag a second time restores all
        // three files.
        vm.FilterByTagCommand.Execute(tag.FullTag);
        Assert.Equal(["alpha.md"], TreeNames(vm));
        vm.FilterByTagCommand.Execute(tag.FullTag);
        Assert.Equal(3, vm.FileTree.Count);
        window.Close();
    }

    [AvaloniaFact]
    public void A_bookmarked_file_opens_from_its_bookmark()
    {
        var (window, _, vm, dir) = Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        // Without a parameter, ToggleBookmark bookmarks the current file. Another file is opened
        // next, so opening the bookmark has to switch back to beta.md.
        vm.ToggleBookmarkCommand.Execute(null);
        var bookmark = Assert.Single(vm.Bookmarks);
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "alpha.md"));
        vm.OpenBookmarkCommand.Execute(bookmark);
        Assert.Equal("beta.md", vm.CurrentFileName);
        window.Close();
    }

    [AvaloniaFact]
    public void Picking_a_file_in_the_sidebar_switches_the_shell_to_its_tab()
    {
        var (window, _, vm, _) = Open();
        var shell = (MainWindowViewModel)window.DataContext!;
        // Moving the shell to Settings first means the sidebar pick must bring the Projects page
        // back as well as open the file.
        shell.SelectedNavigationItem = shell.NavigationItems.First(n => n.Page == NavigationPage.Settings);
        var sidebar = HeadlessApp.Services.GetRequiredService<SidebarViewModel>();
        sidebar.SelectedFileItem = sidebar.FileTree.First(i => i.Name == "beta.md");
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<ProjectsPage>(shell.CurrentPageView);
        Assert.Equal("beta.md", vm.CurrentFileName);
        Assert.True(shell.HasOpenTabs);

        // Selecting the sidebar's only tag filters the shared tree down to the tagged note.
        sidebar.SelectTagCommand.Execute(Assert.Single(sidebar.Tags));
        Assert.Equal(["alpha.md"], sidebar.FileTree.Select(i => i.Name));
        window.Close();
    }

    /// <summary>Clicks the middle of a shown control with the mouse, as a user would (once the window has drawn it).</summary>
    internal static void Tap(Window window, Control control)
    {
        // A forced render tick plus RunJobs lays the window out, so Bounds and TranslatePoint are
        // current when read.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        // Converts the control's centre into window coordinates. For example, a 100×30 button is
        // pressed at its local point (50, 15).
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Runs the work that the click queued, such as the bound command.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Finds the first button in the visual tree bound to this exact command instance. First throws
    /// if the page shows no such button.
    /// </summary>
    private static Button ButtonOf(Control root, System.Windows.Input.ICommand command) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Command == command);

    [AvaloniaFact]
    public void An_unsaved_edit_survives_switching_to_another_tab_and_back()
    {
        var (window, page, vm, dir) = Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "Program.cs"));
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        Dispatcher.UIThread.RunJobs();
        // The tab strip's header of Program.cs: its switch button (the close button beside it shows an icon).
        var programTab = window.GetVisualDescendants().OfType<Button>().First(b => b.CommandParameter is FileTab { FileName: "Program.cs" } && b.Content is StackPanel);
        Tap(window, programTab);
        var editor = page.FindControl<TextEditor>("CodeEditor")!;
        // The edit is made only in the editor and is never saved.
        editor.Document.Insert(0, "// note\n");
        Tap(window, window.GetVisualDescendants().OfType<Button>().First(b => b.CommandParameter is FileTab { FileName: "beta.md" } && b.Content is StackPanel));
        Assert.Equal("beta.md", vm.CurrentFileName);
        Tap(window, programTab);
        // After switching away and back, the editor still shows the edit and the tab stays dirty,
        // while the file on disk keeps its original text.
        Assert.Equal("// note\nclass Program { }\n", editor.Document.Text);
        Assert.True(vm.OpenTabs.First(t => t.FileName == "Program.cs").HasUnsavedChanges);
        Assert.Equal("class Program { }\n", File.ReadAllText(Path.Combine(dir, "Program.cs")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_pages_search_hit_and_tag_chip_buttons_work()
    {
        var (window, page, vm, _) = Open();
        // The first TextBox under EditorMainGrid is used as the search box. Setting its Text
        // starts the search with no command call, so the test polls until results arrive.
        var search = page.FindControl<Grid>("EditorMainGrid")!.GetVisualDescendants().OfType<TextBox>().First();
        search.Text = "zebra";
        await SettingsTests.WaitForAsync(() => vm.SearchResults.Count > 0);
        // With one hit there is exactly one button in the results list, and clicking it opens
        // beta.md.
        Tap(window, page.FindControl<ItemsControl>("SearchResultsList")!.GetVisualDescendants().OfType<Button>().Single());
        Assert.Equal("beta.md", vm.CurrentFileName);
        // The single tag chip filters the tree to alpha.md.
        Tap(window, page.FindControl<ItemsControl>("TagList")!.GetVisualDescendants().OfType<Button>().Single());
        Assert.Equal(["alpha.md"], TreeNames(vm));
        window.Close();
    }

    [AvaloniaFact]
    public void The_quick_switcher_takes_typed_letters_and_opens_the_pick()
    {
        var (window, page, vm, _) = Open();
        Tap(window, ButtonOf(page, vm.ToggleQuickSwitcherCommand));
        // KeyTextInput types into whatever has focus, so the switcher's box must take focus when
        // it opens.
        window.KeyTextInput("beta");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("beta", page.FindControl<TextBox>("QuickSwitcherBox")!.Text);
        Assert.Equal(["beta.md"], vm.QuickSwitcherResults);
        // Enter opens the pick, beta.md.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("beta.md", vm.CurrentFileName);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_standard_canvas_file_shows_its_cards_and_is_unchanged_after_save()
    {
        var (window, page, vm, dir) = Open();
        var path = Path.Combine(dir, "board.canvas");
        // The JSON is written with single quotes that are then turned into double quotes. The
        // board has a text card, a file card pointing at beta.md, and one labelled edge between
        // them.
        var json = ("{'nodes':[{'id':'a1','type':'text','text':'Hello board','x':0,'y':-20,'width':250,'height':60,'color':'1'},"
            + "{'id':'b2','type':'file','file':'beta.md','x':300,'y':0,'width':400,'height':400}],"
            + "'edges':[{'id':'e1','fromNode':'a1','fromSide':'right','toNode':'b2','toSide':'left','label':'see'}]}").Replace('\'', '"');
        File.WriteAllText(path, json);
        vm.OpenFileByPathCommand.Execute(path);
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(page.FindControl<CanvasViewControl>("CanvasView")!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Hello board");
        // The save is started through the page's own button.
        Tap(window, page.FindControl<Button>("SaveCanvasButton")!);
        // The save writes asynchronously, so the file may be read while it is still empty.
        await SettingsTests.WaitForAsync(() => File.ReadAllText(path) is var saved && saved != json && saved.TrimEnd().EndsWith('}'));
        // DeepEquals compares the parsed trees, so key order and whitespace may differ but no
        // field may be lost or added. The saved text serves as the failure message. The wait above
        // ends only once the saved text differs from the written string and ends with a brace.
        Assert.True(JToken.DeepEquals(JToken.Parse(json), JToken.Parse(File.ReadAllText(path))), File.ReadAllText(path));
        window.Close();
    }

    [AvaloniaFact]
    public void A_canvas_board_with_a_group_negative_positions_and_a_link_shows_every_card()
    {
        var (window, page, vm, dir) = Open();
        var path = Path.Combine(dir, "groups.canvas");
        File.WriteAllText(path, ("{'nodes':[{'id':'t','type':'text','text':'Inside','x':-300,'y':-200,'width':200,'height':80},"
            + "{'id':'l','type':'link','url':'https://example.org','x':0,'y':0,'width':200,'height':80},"
            + "{'id':'g','type':'group','label':'Ideas','x':-340,'y':-260,'width':600,'height':400}],'edges':[]}").Replace('\'', '"'));
        vm.OpenFileByPathCommand.Execute(path);
        Dispatcher.UIThread.RunJobs();
        // Cards are the Border children of the first Canvas inside the canvas view.
        var cards = page.FindControl<CanvasViewControl>("CanvasView")!.GetVisualDescendants().OfType<Canvas>().First().Children.OfType<Border>().ToList();
        // Every card gets a non-negative Left and Top, even though the group and text nodes have
        // negative x and y in the file.
        Assert.All(cards, c => Assert.True(Canvas.GetLeft(c) >= 0 && Canvas.GetTop(c) >= 0));
        // The expected order puts the group first, then the text card, then the link, which
        // differs from the file's order. The link card shows its URL as text.
        Assert.Equal(["Ideas", "Inside", "https://example.org"], cards.Select(c => ((TextBlock)c.Child!).Text));
        // The group card draws no background.
        Assert.Null(cards[0].Background);
        window.Close();
    }

    [AvaloniaFact]
    public void A_switch_to_dark_from_the_palette_recolours_the_tree_names_and_the_open_note()
    {
        var (window, page, vm, dir) = Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        // The finally block sets the theme back to Light on the shell view model from the shared
        // container, so the dark theme does not stay for later tests.
        try
        {
            // Ctrl+Shift+P opens the palette, the typed text "dark" filters it, and Enter runs the
            // pick.
            window.KeyPress(Key.P, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.P, "P");
            Dispatcher.UIThread.RunJobs();
            window.KeyTextInput("dark");
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
            var name = page.FindControl<TreeView>("FileTreeView")!.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "alpha.md");
            var heading = page.FindControl<WysiwygEditorControl>("WysiwygEditorView")!.GetVisualDescendants().OfType<TextBox>().First(t => t.Text == "Beta");
            // After the switch, the tree name and the open note's heading box must both carry this
            // same foreground colour.
            Assert.Equal(Color.Parse("#E6EDF3"), ((ISolidColorBrush)name.Foreground!).Color);
            Assert.Equal(Color.Parse("#E6EDF3"), ((ISolidColorBrush)heading.Foreground!).Color);
        }
        finally
        {
            ((MainWindowViewModel)window.DataContext!).SelectedThemeIndex = (int)ThemeMode.Light;
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Rename_updates_the_open_tabs_text_and_the_bookmark()
    {
        var (window, page, vm, dir) = Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        Dispatcher.UIThread.RunJobs();
        // Bookmarks beta.md through its page button, then opens alpha.md, whose editor text holds
        // the link to beta.
        Tap(window, ButtonOf(page, vm.ToggleBookmarkCommand));
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "alpha.md"));
        vm.RenameSelectedCommand.Execute(vm.FileTree.First(i => i.Name == "beta.md"));
        Dispatcher.UIThread.RunJobs();
        // The new name goes in through the page's RenameBox before the confirm button is clicked.
        page.FindControl<TextBox>("RenameBox")!.Text = "gamma.md";
        Tap(window, ButtonOf(page, vm.ConfirmRenameCommand));
        // The rewritten link appears in the open alpha.md editor text, and the save then writes it
        // to disk.
        Assert.Contains("[[gamma]]", vm.EditorContent);
        await vm.SaveFileCommand.ExecuteAsync(null);
        Assert.Contains("[[gamma]]", File.ReadAllText(Path.Combine(dir, "alpha.md")));
        // The bookmark list's single button now opens the renamed gamma.md.
        Tap(window, page.FindControl<ItemsControl>("BookmarkList")!.GetVisualDescendants().OfType<Button>().Single());
        Assert.Equal("gamma.md", vm.CurrentFileName);
        // Toggles off the bookmark added above, which is on the current file, gamma.md.
        vm.ToggleBookmarkCommand.Execute(null);
        window.Close();
    }
}
