/*
 * Drives the main window headlessly through its Command Center start screen, its tab, the
 * navigation list and the jump to a routine run, and checks which page each action leaves in the
 * page tab. Every test takes the MainWindowViewModel from HeadlessApp.Services, opens a window
 * through ShellTests.OpenWindow and closes it at the end. Dispatcher.UIThread.RunJobs follows each
 * UI change so bindings and posted work settle before the visual tree is read. PageTabContent
 * names the page now shown by reading the inner content of the tab that MainTabs has selected. The
 * agent test edits PATH and a temp folder and restores both in a finally block.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.ViewModels;
using Synenia.Engine.Ide;
using Synenia.Engine.Routines;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;

namespace Synenia.Tests;

/// <summary>The main window's Command Center (start screen and tab), the jump to a routine's run, and the page tab coming back to the front.</summary>
public class CommandCenterTests
{
    /// <summary>
    /// Resolved on each access. The tests select entries in the window's NavigationList with items
    /// taken from here, which only works if the window shows this same view model.
    /// </summary>
    private static MainWindowViewModel Vm => HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();

    /// <summary>
    /// SelectedContent of MainTabs is itself a ContentControl, so the page is its Content. The
    /// casts and the null-forgiving operators throw if no tab is selected or the content is of
    /// another kind.
    /// </summary>
    private static object? PageTabContent(MainWindow window) =>
        ((ContentControl)window.FindControl<TabControl>("MainTabs")!.SelectedContent!).Content;

    [AvaloniaFact]
    public async Task Start_screen_shows_the_Command_Center_whose_no_agent_notice_opens_Settings()
    {
        var vm = Vm;
        var window = ShellTests.OpenWindow();
        // On a fresh window the page tab already holds the Command Center page, before any
        // navigation happens.
        var page = Assert.IsType<CommandCenterPage>(PageTabContent(window));

        // No CLI agent is on the test run's PATH.
        await vm.CommandCenter.RefreshCliAgentsAsync();
        // RefreshCliAgentsAsync updates the view model. RunJobs then lets the bound TextBlocks
        // pick up the new state before their texts are collected.
        Dispatcher.UIThread.RunJobs();
        // Only effectively visible blocks count, so a welcome title or notice that exists but is
        // hidden fails the Contains checks below.
        var shown = page.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains(L.GetString("CC_WelcomeTitle"), shown);
        Assert.Contains(L.GetString("CommandCenter_NoAgentsTitle"), shown);

        var tabs = window.FindControl<TabControl>("MainTabs")!;
        // Selecting the Command Center tab swaps MainTabs to a CommandCenterView. Its DataContext
        // must be the page's own, so both show the same Command Center state.
        tabs.SelectedItem = window.FindControl<TabItem>("CommandCenterTab");
        Dispatcher.UIThread.RunJobs();
        var view = Assert.IsType<CommandCenterView>(tabs.SelectedContent);
        Assert.Same(page.DataContext, view.DataContext);
        // Single throws unless exactly one button carries the localized open-settings text.
        // Raising Click directly runs the button's handler without simulating pointer input.
        view.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, L.GetString("CommandCenter_NoAgentsOpenSettings")))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The click brings the page tab back to the front with the Settings page in it.
        Assert.IsType<SettingsPage>(PageTabContent(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Jump_to_a_routine_run_shows_that_runs_trace_on_the_Routines_page()
    {
        var engine = HeadlessApp.Services.GetRequiredService<RoutineEngine>();
        // Two runs of the same routine with different IDE types give two traces. The older run is
        // read from Runs[^1] right after it starts, before the second run is added.
        await engine.StartRunAsync(new RoutineStartRequest("standard-coding-task-deploy", IdeType.Cursor));
        var older = engine.Runs[^1];
        await engine.StartRunAsync(new RoutineStartRequest("standard-coding-task-deploy", IdeType.Windsurf));
        var window = ShellTests.OpenWindow();

        // JumpToRoutine is non-public, so it is invoked by reflection with the routine id first
        // and the run id second. If it is renamed or its parameters change, GetMethod returns null
        // or Invoke fails, and the test throws.
        typeof(MainWindow).GetMethod("JumpToRoutine", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, [older.RoutineId, older.Id]);
        Dispatcher.UIThread.RunJobs();

        var page = Assert.IsType<RoutinesPage>(PageTabContent(window));
        // The trace list is found as the ItemsControl whose ItemsSource is the view model's
        // TraceSteps, not by control name.
        var trace = page.GetLogicalDescendants().OfType<ItemsControl>().Single(i => i.ItemsSource == ((RoutinesViewModel)page.DataContext!).TraceSteps);
        Assert.Equal(older.Steps, trace.Items.Cast<RoutineTraceStep>());
        // Guards the check above. If both runs had equal steps, showing the newest run would pass
        // the check as well.
        Assert.NotEqual(engine.Runs[^1].Steps, older.Steps);
        window.Close();
    }

    [AvaloniaFact]
    public void Choosing_Graph_with_the_Schedules_tab_in_front_shows_the_Graph_page()
    {
        var vm = Vm;
        var window = ShellTests.OpenWindow();
        var navigation = window.FindControl<ListBox>("NavigationList")!;
        navigation.SelectedItem = vm.NavigationItems.First(n => n.Page == NavigationPage.Projects);
        // The Schedules tab is brought to the front after a page is chosen, so the Graph choice
        // below happens while the page tab is hidden.
        window.FindControl<TabControl>("MainTabs")!.SelectedItem = window.FindControl<TabItem>("SchedulerTab");

        navigation.SelectedItem = vm.NavigationItems.First(n => n.Page == NavigationPage.Graph);
        Dispatcher.UIThread.RunJobs();

        // Choosing a page must bring PageTab back to the front, not only swap the content behind
        // it.
        Assert.Same(window.FindControl<TabItem>("PageTab"), window.FindControl<TabControl>("MainTabs")!.SelectedItem);
        Assert.IsType<GraphPage>(PageTabContent(window));
        window.Close();
    }

    [AvaloniaFact]
    public void A_click_on_the_highlighted_navigation_item_or_on_Open_settings_shows_that_page()
    {
        var vm = Vm;
        var window = ShellTests.OpenWindow();
        var navigation = window.FindControl<ListBox>("NavigationList")!;
        // Returns the list's container control for a page's item, which is the control the taps
        // land on.
        Control Item(NavigationPage page) => navigation.ContainerFromItem(vm.NavigationItems.First(n => n.Page == page))!;
        vm.Onboarding.IsOpen = false;
        // At start Projects is highlighted while the Command Center is shown.
        Assert.Equal(NavigationPage.Projects, vm.SelectedNavigationItem?.Page);
        Assert.IsType<CommandCenterPage>(PageTabContent(window));

        // Projects is already the selected item here, so the tap must show its page even though
        // the selection does not change.
        ProjectsTests.Tap(window, Item(NavigationPage.Projects));
        Assert.IsType<ProjectsPage>(PageTabContent(window));

        // Settings is the selected item while the Command Center tab is in front.
        ProjectsTests.Tap(window, Item(NavigationPage.Settings));
        var tabs = window.FindControl<TabControl>("MainTabs")!;
        tabs.SelectedItem = window.FindControl<TabItem>("CommandCenterTab");
        Dispatcher.UIThread.RunJobs();
        var view = Assert.IsType<CommandCenterView>(tabs.SelectedContent);
        // Settings is already the selected navigation item, so the open-settings button must show
        // its page through the click alone, without any change of selection.
        ProjectsTests.Tap(window, view.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, L.GetString("CommandCenter_NoAgentsOpenSettings"))));
        Assert.Same(window.FindControl<TabItem>("PageTab"), tabs.SelectedItem);
        Assert.IsType<SettingsPage>(PageTabContent(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task An_agent_found_by_the_onboardings_Refresh_status_is_listed_in_the_Command_Center_and_the_settings_at_once()
    {
        var vm = Vm;
        var window = ShellTests.OpenWindow();
        // Opened only when closed, since the shared view model may still have it open or closed
        // from an earlier test.
        if (!vm.Onboarding.IsOpen) vm.OpenOnboardingCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var bin = Directory.CreateTempSubdirectory("cli-bin").FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // Claude Code is installed while the onboarding is open.
            var claude = Path.Combine(bin, "claude");
            // A shell script named claude that echoes a version is put first on PATH so the agent
            // lookup finds it. The execute bit is what makes it runnable.
            File.WriteAllText(claude, "#!/bin/sh\necho 9.9.9\n");
            File.SetUnixFileMode(claude, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            ProjectsTests.Tap(window, window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, L.GetString("Onb_Cli_Refresh"))));
            // The refresh finishes asynchronously. The loop polls up to 50 times with 100 ms
            // waits, about five seconds, and runs UI jobs on each pass until an agent is listed.
            for (var i = 0; i < 50 && vm.CommandCenter.CliAgents.Count == 0; i++)
            {
                await Task.Delay(100);
                Dispatcher.UIThread.RunJobs();
            }
            // Single fails on zero or several agents, so the one script on PATH must be the only
            // agent found.
            Assert.Equal("Claude Code", Assert.Single(vm.CommandCenter.CliAgents));
            // Settings > AI & Connections shows it as detected, and the status line names it with its version.
            vm.NavigateToSettingsCategoryByName(nameof(SettingsCategory.Connection));
            var shown = () => Assert.IsType<SettingsPage>(vm.CurrentPageView).GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
            // The status line must join the agent's name with the version the script echoes.
            await SettingsTests.WaitForAsync(() => shown().Contains("Available: Claude Code 9.9.9"));
            Assert.Contains("detected", shown());
        }
        finally
        {
            // PATH is process-wide, so it is restored and the temp folder removed even when an
            // assertion fails. Otherwise later tests would see the script.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, recursive: true);
            window.Close();
        }
    }
}
