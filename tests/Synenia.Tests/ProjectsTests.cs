using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using AvaloniaEdit;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Models;
using Synenia.App.Core.ViewModels;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;

namespace Synenia.Tests;

/// <summary>The projects workspace (issue 7) as the app joins it: the shell, the Projects page and its view model.</summary>
public class ProjectsTests
{
    /// <summary>Makes a project folder with two notes and a C# file, shows the main window on the Projects page and opens the folder.</summary>
    internal static (MainWindow Window, ProjectsPage Page, ProjectsViewModel Vm, string Dir) Open()
    {
        var dir = Directory.CreateTempSubdirectory("synenia-project-").FullName;
        File.WriteAllText(Path.Combine(dir, "alpha.md"), "---\ntitle: Alpha\n---\n# Alpha\nSee [[beta]]. #draft\n");
        File.WriteAllText(Path.Combine(dir, "beta.md"), "# Beta\nThe word zebra lives here.\n");
        File.WriteAllText(Path.Combine(dir, "Program.cs"), "class Program { }\n");
        var shell = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = shell };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // Projects is the first item, selected at start under the chat surface: another page first, then Projects.
        shell.SelectedNavigationItem = shell.NavigationItems.First(n => n.Page == NavigationPage.Settings);
        shell.SelectedNavigationItem = shell.NavigationItems.First(n => n.Page == NavigationPage.Projects);
        Dispatcher.UIThread.RunJobs();
        var page = Assert.IsType<ProjectsPage>(shell.CurrentPageView);
        var vm = (ProjectsViewModel)page.DataContext!;
        vm.OpenProject(dir);
        Dispatcher.UIThread.RunJobs();
        return (window, page, vm, dir);
    }

    private static List<string> TreeNames(ProjectsViewModel vm) => vm.FileTree.Select(i => i.Name).ToList();

    [AvaloniaFact]
    public void Opening_a_folder_lists_it_in_both_trees_and_the_recent_list()
    {
        var (window, _, vm, dir) = Open();
        Assert.Equal(["alpha.md", "beta.md", "Program.cs"], TreeNames(vm));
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
        vm.SelectedFile = vm.FileTree.First(i => i.Name == "alpha.md");
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.ShowWysiwyg);
        Assert.False(vm.OpenTabs[0].HasUnsavedChanges);
        Assert.Equal("Program.cs", Path.GetFileName(vm.FileTree[2].FullPath));
        vm.SelectedFile = vm.FileTree[2];
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.ShowCodeEditor);
        Assert.Equal(["alpha.md", "Program.cs"], vm.OpenTabs.Select(t => t.FileName));

        var editor = page.FindControl<TextEditor>("CodeEditor")!;
        Assert.Equal("class Program { }\n", editor.Document.Text);
        editor.Document.Insert(0, "// note\n");
        Assert.True(vm.OpenTabs[1].HasUnsavedChanges);
        Assert.Equal(6, vm.WordCount);
        await vm.SaveFileCommand.ExecuteAsync(null);
        Assert.Equal("// note\nclass Program { }\n", File.ReadAllText(Path.Combine(dir, "Program.cs")));
        Assert.False(vm.OpenTabs[1].HasUnsavedChanges);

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
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "beta.md"));
        vm.RenameSelectedCommand.Execute(vm.FileTree.First(i => i.Name == "beta.md"));
        vm.RenameText = "gamma.md";
        vm.ConfirmRenameCommand.Execute(null);
        Assert.Equal(["alpha.md", "gamma.md", "Program.cs"], TreeNames(vm));
        Assert.Contains("[[gamma]]", File.ReadAllText(Path.Combine(dir, "alpha.md")));
        Assert.Equal("gamma.md", vm.CurrentFileName);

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
        var tag = Assert.Single(vm.Tags);
        Assert.Equal(("draft", 1), (tag.Name, tag.Count));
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
        shell.SelectedNavigationItem = shell.NavigationItems.First(n => n.Page == NavigationPage.Settings);
        var sidebar = HeadlessApp.Services.GetRequiredService<SidebarViewModel>();
        sidebar.SelectedFileItem = sidebar.FileTree.First(i => i.Name == "beta.md");
        Dispatcher.UIThread.RunJobs();
        Assert.IsType<ProjectsPage>(shell.CurrentPageView);
        Assert.Equal("beta.md", vm.CurrentFileName);
        Assert.True(shell.HasOpenTabs);

        sidebar.SelectTagCommand.Execute(Assert.Single(sidebar.Tags));
        Assert.Equal(["alpha.md"], sidebar.FileTree.Select(i => i.Name));
        window.Close();
    }
}
