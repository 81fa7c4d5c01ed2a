using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;

[assembly: AvaloniaTestApplication(typeof(Synenia.Tests.HeadlessApp))]

namespace Synenia.Tests;

/// <summary>Starts the app's own App (App.axaml and its composition root) on Avalonia's headless platform, with settings in a temp folder.</summary>
public static class HeadlessApp
{
    public static readonly string DataDir = Directory.CreateTempSubdirectory("synenia-tests-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("SYNENIA_DATA_DIR", DataDir);
        return AppBuilder.Configure<Synenia.App.Avalonia.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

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
        foreach (var item in vm.NavigationItems.ToList())
        {
            vm.SelectedNavigationItem = item;
            Dispatcher.UIThread.RunJobs();
            Assert.True(vm.CurrentPageView is not null, $"no page for {item.Page}");
        }
        window.Close();
    }
}
