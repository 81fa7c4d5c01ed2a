/*
 * Makes the app's own App class the Avalonia headless test application for every AvaloniaFact in
 * the assembly. Before App starts, SYNENIA_DATA_DIR is pointed at a temp folder, so app data goes
 * there. The one test resolves the main window view model from App's services and selects each
 * navigation item in turn. It checks that a page view appears for each item.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Pages;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;

[assembly: AvaloniaTestApplication(typeof(Synenia.Tests.HeadlessApp))]

namespace Synenia.Tests;

/// <summary>Starts the app's own App (App.axaml and its composition root) on Avalonia's headless platform, with settings in a temp folder.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Created once, when the class is first used, and shared by every test in the run, so data
    /// that one test saves can still be there for the next.
    /// </summary>
    public static readonly string DataDir = Directory.CreateTempSubdirectory("synenia-tests-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        // Set before the builder is returned, so the variable is already in place when the
        // headless platform starts App.
        Environment.SetEnvironmentVariable("SYNENIA_DATA_DIR", DataDir);
        return AppBuilder.Configure<Synenia.App.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    /// <summary>
    /// Usable only after the headless platform has started App, because Application.Current is null
    /// before that.
    /// </summary>
    public static IServiceProvider Services => ((Synenia.App.Avalonia.App)Application.Current!).Services!;
}

public class AppStartTests
{
    [AvaloniaFact]
    public void MainWindow_opens_and_every_navigation_item_shows_its_page()
    {
        var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.NotEmpty(vm.NavigationItems);
        // The first item is already selected at start (the chat surface shows), so it is selected again last.
        foreach (var item in vm.NavigationItems.Skip(1).Append(vm.NavigationItems[0]).ToList())
        {
            vm.SelectedNavigationItem = item;
            Dispatcher.UIThread.RunJobs();
            // Every item must produce some page view, but only three pages are also checked for
            // their exact type.
            Assert.True(vm.CurrentPageView is not null, $"no page for {item.Page}");
            if (item.Page == NavigationPage.Projects) Assert.IsType<ProjectsPage>(vm.CurrentPageView);
            if (item.Page == NavigationPage.Pages) Assert.IsType<PagesPage>(vm.CurrentPageView);
            if (item.Page == NavigationPage.Settings) Assert.IsType<SettingsPage>(vm.CurrentPageView);
        }
        window.Close();
    }
}
