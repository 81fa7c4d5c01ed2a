/*
 * Checks that the Settings page shows one panel per category, that an agent path is detected with
 * its version, and that agent settings persist. RepoRoot locates the repository from this source
 * file's path, and WaitForAsync polls a condition while pumping the UI dispatcher; both are
 * internal so other test classes can call them.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Services;

namespace Synenia.Tests;

public class SettingsTests
{
    internal static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>
    /// CallerFilePath fills in the path of this source file, and two levels above its folder is
    /// taken as the repository root.
    /// </summary>
    private static string FindRepoRoot([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    /// <summary>
    /// Tries at most 200 times with 25 ms waits, about five seconds, and returns without failing on
    /// timeout, so callers assert afterwards. The final RunJobs lets UI work queued by the last
    /// change run.
    /// </summary>
    internal static async Task WaitForAsync(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Settings_page_shows_one_panel_for_every_category()
    {
        var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        vm.SelectedNavigationItem = vm.NavigationItems[0];
        vm.NavigateToSettingsCategoryByName("general");
        Dispatcher.UIThread.RunJobs();
        var page = Assert.IsType<SettingsPage>(vm.CurrentPageView);

        foreach (var category in SettingsPage.Categories)
        {
            vm.Settings.ActiveCategory = category;
            Dispatcher.UIThread.RunJobs();
            // Same panel lookup as ShownPanel in SettingsDefectsTests, but counted instead of
            // using Single so the failure message names the category.
            var shown = page.GetVisualDescendants().OfType<ScrollViewer>().Where(s => s.Parent is Grid g && g.Parent == page && s.IsVisible).ToList();
            Assert.True(shown.Count == 1, $"{category}: {shown.Count} panels shown");
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Agent_path_to_a_stub_is_detected_with_its_version_and_an_empty_path_is_not()
    {
        var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        // Points at a script under stubs/CliAgents in the repository.
        vm.CliClaudeCodePath = Path.Combine(RepoRoot, "stubs", "CliAgents", "claude");
        // Detection is already true right after the assignment, while the version text arrives
        // later, hence the wait.
        Assert.True(vm.IsClaudeCodeDetected);
        await WaitForAsync(() => vm.CliStatusText.Contains("1.0.0-stub"));
        Assert.Contains("Claude Code 1.0.0-stub", vm.CliStatusText);

        vm.CliClaudeCodePath = "";
        Assert.False(vm.IsClaudeCodeDetected);
        await WaitForAsync(() => !vm.CliStatusText.Contains("Claude Code"));
        Assert.DoesNotContain("Claude Code", vm.CliStatusText);
    }

    [AvaloniaFact]
    public void Agent_toggle_and_max_steps_survive_a_restart()
    {
        var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var enabled = !vm.GeminiCliEnabled;
        vm.GeminiCliEnabled = enabled;
        // 7 is written first so the value expected in storage is known before the out-of-range
        // write.
        vm.SyneniaAgentMaxSteps = 7;
        vm.SyneniaAgentMaxSteps = 51; // outside 1..50: shown, not stored

        var restarted = new ConfigurationService();
        // A new ConfigurationService rereads settings, so both values must have been stored.
        Assert.Equal(enabled, restarted.GeminiCliEnabled);
        Assert.Equal(7, restarted.AgentMaxSteps);
    }
}
