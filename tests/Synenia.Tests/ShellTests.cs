/*
 * Checks shell behaviour of the main window through the shared view model: language and theme
 * switching with their stored values, the command palette, writing mode and speed reading,
 * onboarding and toasts, and the Velopack update check. Several tests change global state such as
 * the theme, the localization provider or Velopack's run setup, and the language and theme tests
 * put their values back in finally blocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;
using Velopack;
using Velopack.Locators;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;

namespace Synenia.Tests;

/// <summary>Shell jobs of the main window: language, theme, settings file, palette, writing mode, onboarding, toasts, update.</summary>
public class ShellTests
{
    private static MainWindowViewModel Vm => HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();

    internal static MainWindow OpenWindow()
    {
        var window = new MainWindow { DataContext = Vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void Switching_to_Italian_changes_navigation_texts_and_is_used_on_the_next_start()
    {
        var vm = Vm;
        try
        {
            // Setting index 2 must show Italian labels in the navigation items and in the
            // application resources.
            vm.SelectedLanguageIndex = 2;
            Assert.Equal("Progetti", vm.NavigationItems.First(n => n.Page == NavigationPage.Projects).Label);
            Assert.Equal("Progetti", Application.Current!.FindResource("Nav_Projects"));

            // A next start reads settings.json afresh.
            var next = new AvaloniaLocalizationService(new ConfigurationService());
            // The new service reads "it" from the stored settings.
            Assert.Equal("it", next.CurrentLanguage);
        }
        finally
        {
            // Resets L to the application's own localization service before the index goes back,
            // so later string lookups go through the shared instance.
            L.SetProvider(HeadlessApp.Services.GetRequiredService<AvaloniaLocalizationService>());
            // Index 1 gives English, as the check after finally shows.
            vm.SelectedLanguageIndex = 1;
        }
        Assert.Equal("Projects", vm.NavigationItems.First(n => n.Page == NavigationPage.Projects).Label);
    }

    [AvaloniaFact]
    public void Dark_mode_recolours_the_brushes_and_is_stored()
    {
        var vm = Vm;
        var window = OpenWindow();
        try
        {
            // Setting the index must switch the application's theme variant, the window background
            // brush and the stored UI:ThemeMode together.
            vm.SelectedThemeIndex = (int)ThemeMode.Dark;
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
            Assert.Equal(Color.Parse("#0D1117"), ((ISolidColorBrush)window.Background!).Color);
            Assert.Equal("Dark", new ConfigurationService().GetSetting("UI:ThemeMode"));
        }
        finally
        {
            vm.SelectedThemeIndex = (int)ThemeMode.Light;
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Palette_finds_Settings_and_opens_it()
    {
        var vm = Vm;
        var window = OpenWindow();
        vm.ToggleCommandPaletteCommand.Execute(null);
        // RunJobs lets the palette list realize its items for the new query.
        vm.CommandPalette.Query = "Settings";
        Dispatcher.UIThread.RunJobs();

        var list = window.FindControl<ListBox>("CommandPaletteList")!;
        // The first container must exist, showing the results were rendered in the list and not
        // only computed.
        Assert.NotNull(list.ContainerFromIndex(0));
        Assert.Equal("Settings", vm.CommandPalette.Results[vm.CommandPalette.SelectedIndex].Label);
        // Confirm runs the selected result, which must close the palette and open Settings.
        vm.CommandPaletteConfirmCommand.Execute(null);

        Assert.False(vm.CommandPalette.IsOpen);
        Assert.IsType<SettingsPage>(vm.CurrentPageView);
        window.Close();
    }

    [AvaloniaFact]
    public void Palette_opens_pages_that_no_navigation_item_lists()
    {
        var vm = Vm;
        vm.CommandPalette.Toggle();
        // The query is the localized page title, so it matches whichever language is active.
        vm.CommandPalette.Query = HeadlessApp.Services.GetRequiredService<AvaloniaLocalizationService>().GetString("NetDrive_Title");
        vm.CommandPalette.ExecuteSelected();
        Assert.IsType<NetworkDrivesPage>(vm.CurrentPageView);
    }

    [AvaloniaFact]
    public void Writing_mode_hides_the_rail_and_speed_reading_plays_the_open_files_words()
    {
        var vm = Vm;
        var window = OpenWindow();
        vm.ToggleWritingModeCommand.Execute(null);
        // In writing mode the first column of ShellGrid has width zero.
        Assert.Equal(0, window.FindControl<Grid>("ShellGrid")!.ColumnDefinitions[0].Width.Value);
        // Toggled back so the rest of the test, and later tests, see the normal layout.
        vm.ToggleWritingModeCommand.Execute(null);

        // Passing through Settings first makes the selection change to Projects even if Projects
        // was already selected.
        vm.SelectedNavigationItem = vm.NavigationItems.First(n => n.Page == NavigationPage.Settings);
        vm.SelectedNavigationItem = vm.NavigationItems.First(n => n.Page == NavigationPage.Projects);
        // Markdown marks are left out: "# One **two** three" yields three words, the first being
        // One.
        HeadlessApp.Services.GetRequiredService<ProjectsViewModel>().EditorContent = "# One **two** three";
        // At 600 words per minute a word lasts 100 ms, so after the 350 ms sleep below the shown
        // word must have moved on.
        vm.SpeedReadingWpm = 600;
        vm.StartSpeedReadingCommand.Execute(null);
        Assert.Equal(("One", 3, true), (vm.SpeedReadingWord, vm.SpeedReadingTotal, vm.IsSpeedReadingPlaying));

        Thread.Sleep(350);
        Dispatcher.UIThread.RunJobs();
        Assert.NotEqual("One", vm.SpeedReadingWord);

        vm.StopSpeedReadingCommand.Execute(null);
        // Stopping must leave both speed reading mode and playback.
        Assert.False(vm.IsSpeedReadingMode || vm.IsSpeedReadingPlaying);
        window.Close();
    }

    [AvaloniaFact]
    public void Onboarding_opens_on_the_first_start_only_and_status_messages_show_as_toasts()
    {
        var vm = Vm;
        var window = OpenWindow();
        Assert.True(vm.Onboarding.IsOpen);
        // The CLI tool list in the onboarding panel must have rendered items.
        Assert.NotEmpty(window.FindControl<ItemsControl>("OnboardingCliList")!.GetRealizedContainers());

        vm.Onboarding.FinishCommand.Execute(null);
        Assert.False(vm.Onboarding.IsOpen);
        // A fresh view model over freshly read settings must not open again, so finishing is
        // stored.
        Assert.False(new OnboardingViewModel(new ConfigurationService()).ShouldAutoOpen());

        vm.StatusMessage = "toast text";
        var host = window.FindControl<StackPanel>("ToastHost")!;
        // Setting StatusMessage must add a Border holding a TextBlock with that text to ToastHost.
        Assert.Contains(host.Children, c => c is Border { Child: TextBlock { Text: "toast text" } });
        window.Close();
    }

    [AvaloniaFact]
    public async Task Update_check_against_an_empty_local_feed_reports_no_update()
    {
        var root = Directory.CreateTempSubdirectory("synenia-update-").FullName;
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        // Update:Url is set to an empty local folder.
        config.UpdateSetting("Update:Url", Directory.CreateDirectory(Path.Combine(root, "feed")).FullName);

        // Not installed by Velopack (a dev build, started through Program.Main's hook): the check is skipped.
        VelopackApp.Build().SetArgs([]).Run();
        var statuses = new List<string>();
        var notInstalled = new UpdateService(config);
        notInstalled.UpdateStatusChanged += statuses.Add;
        await notInstalled.CheckForUpdateAsync();
        // The last status raised by the check is compared with the localized text.
        Assert.Equal(L.GetString("Update_StatusNotChecked"), statuses.Last());

        // Velopack's test locator stands for an installed app; the empty feed holds no newer release.
        VelopackApp.Build().SetArgs([]).SetAutoApplyOnStartup(false)
            .SetLocator(new TestVelopackLocator("SyneniaTest", "1.0.0", Directory.CreateDirectory(Path.Combine(root, "packages")).FullName, null)).Run();
        // Built only after Run with the test locator, so the check goes past the not-installed
        // step.
        var service = new UpdateService(config);
        bool? available = null;
        service.UpdateStatusChanged += statuses.Add;
        // available starts as null, so Assert.False below also requires the event to have fired
        // with false.
        service.UpdateAvailabilityChanged += a => available = a;
        await service.CheckForUpdateAsync();

        Assert.Equal(L.GetString("Update_UpToDate"), statuses.Last());
        Assert.False(available);
        Assert.False(service.UpdateAvailable);
    }
}
