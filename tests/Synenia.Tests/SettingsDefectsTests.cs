/*
 * Drives the Settings page inside a headless MainWindow and checks it against the shared
 * MainWindowViewModel from HeadlessApp.Services. The areas covered are URL errors, language
 * switching, log settings, a saved computer use model, agent paths and the colour mode box.
 * OpenSettings shows a window and navigates to a category, and ShownPanel then finds the single
 * visible category panel so a test can reach its controls by type. Because the view model is
 * shared by all tests, every test records what it changes and restores it in a finally block
 * before closing the window. Dispatcher.UIThread.RunJobs follows each change so bindings and
 * layout settle before anything is asserted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Synenia.App.Avalonia;
using Synenia.App.Avalonia.Controls;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;

namespace Synenia.Tests;

/// <summary>Settings behaviours, driven through the Settings page in the main window.</summary>
public class SettingsDefectsTests
{
    /// <summary>
    /// Resolved from the provider on every access rather than cached in a field.
    /// </summary>
    private static MainWindowViewModel Vm => HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();

    /// <summary>
    /// Runs jobs once after Show so the window content exists, and again after navigation so the
    /// SettingsPage is the current page view before the caller looks for it.
    /// </summary>
    internal static MainWindow OpenSettings(SettingsCategory category)
    {
        var window = new MainWindow { DataContext = Vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Vm.NavigateToSettingsCategoryByName(category.ToString());
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Fails the test at once if navigation left a different page current, instead of returning
    /// null.
    /// </summary>
    private static SettingsPage Page => Assert.IsType<SettingsPage>(Vm.CurrentPageView);

    /// <summary>
    /// Each category panel is a ScrollViewer directly inside a Grid whose parent is the page.
    /// Single throws when no panel or more than one panel is visible, so a broken category switch
    /// surfaces here.
    /// </summary>
    private static ScrollViewer ShownPanel()
        => Page.GetVisualDescendants().OfType<ScrollViewer>().Single(s => s.Parent is Grid g && g.Parent == Page && s.IsVisible);

    /// <summary>
    /// Goes through the ListBox selection rather than the view model, then runs jobs so the newly
    /// chosen panel is visible before ShownPanel is called.
    /// </summary>
    private static void SelectCategory(SettingsCategory category)
    {
        Page.FindControl<ListBox>("CategoryList")!.SelectedItem = category;
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_url_without_a_scheme_shows_an_error_in_the_panel_and_the_Ollama_category_still_opens()
    {
        var window = OpenSettings(SettingsCategory.Ai);
        // Both URLs are saved up front because the test writes invalid ones into the shared view
        // model.
        var (llmUrl, ollamaUrl) = (Vm.LlmSettings.BaseUrl, Vm.OllamaSettings.Url);
        try
        {
            // Writes into the first TextBox of the AI panel a value that has a host and port but
            // no scheme.
            ShownPanel().GetVisualDescendants().OfType<TextBox>().First().Text = "localhost:42001/v1";
            // Enter on the focused refresh button triggers its command the way a keyboard user
            // would.
            ShownPanel().GetVisualDescendants().OfType<Button>().Single(b => b.Command == Vm.LlmSettings.RefreshModelsCommand).Focus();
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            // The refresh finishes asynchronously, so StatusText is polled rather than asserted
            // right after the key press.
            await SettingsTests.WaitForAsync(() => Vm.LlmSettings.StatusText.StartsWith("Error"));
            // Checks the view as well as the view model: some TextBlock in the panel must show the
            // error.
            Assert.Contains(ShownPanel().GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Error") == true);

            SelectCategory(SettingsCategory.Ollama);
            ShownPanel().GetVisualDescendants().OfType<TextBox>().First().Text = "htp:/bad url";
            // Switching away first matters, because selecting the Ollama entry while it is already
            // selected would not change the category.
            SelectCategory(SettingsCategory.General);
            SelectCategory(SettingsCategory.Ollama); // opening the category probes the stored address
            // IsProbing turns false once the probe has finished, whatever its result.
            await SettingsTests.WaitForAsync(() => !Vm.OllamaSettings.IsProbing);
            Assert.Contains(ShownPanel().GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("Error") == true);
        }
        finally
        {
            (Vm.LlmSettings.BaseUrl, Vm.OllamaSettings.Url) = (llmUrl, ollamaUrl);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Language_box_switches_navigation_tab_and_onboarding_at_once_and_shows_a_language_chosen_elsewhere()
    {
        // The index is recorded so the language can be reset after the test switches it twice.
        var before = Vm.SelectedLanguageIndex;
        var window = OpenSettings(SettingsCategory.General);
        // A local function, so each call finds the dropdown afresh. It is the one FlatDropdown
        // bound to LocaleOptions.
        FlatDropdown LanguageBox() => ShownPanel().GetVisualDescendants().OfType<FlatDropdown>().Single(d => d.ItemsSource == Vm.Settings.LocaleOptions);
        // Expected texts are read from the Italian string table rather than written as literals.
        string It(string key) => AvaloniaLocalizationService.AllStrings["it"][key];
        try
        {
            // One selection must update three places with no further step: the navigation label,
            // the page tab header and the onboarding CLI tool description.
            LanguageBox().SelectedItem = "it";
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(It("Nav_Settings"), Vm.NavigationItems.Single(n => n.Page == NavigationPage.Settings).Label);
            Assert.Equal(It("Nav_Settings"), window.FindControl<TabItem>("PageTab")!.Header);
            Assert.Equal(It("Settings_ClaudeCodeEnabledDesc"), Vm.Onboarding.CliTools[0].Description);

            // Index 3 of the onboarding language box must appear in the Settings dropdown as "es",
            // so both controls reflect one language setting.
            window.FindControl<ComboBox>("OnboardingLanguage")!.SelectedIndex = 3;
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("es", LanguageBox().SelectedItem);
        }
        finally
        {
            Vm.SelectedLanguageIndex = before;
            window.Close();
        }
    }

    private static void SelectLanguage(string code)
    {
        // Uses the same dropdown lookup as LanguageBox above, then runs jobs so resources and
        // bindings update before the caller asserts.
        ShownPanel().GetVisualDescendants().OfType<FlatDropdown>().Single(d => d.ItemsSource == Vm.Settings.LocaleOptions).SelectedItem = code;
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void A_language_switch_swaps_the_strings_in_one_step_and_keeps_English_for_keys_the_language_lacks()
    {
        var before = Vm.SelectedLanguageIndex;
        var window = OpenSettings(SettingsCategory.General);
        // Counts ResourcesChanged events on the application during the switch. The handler is a
        // named local function so it can be detached in finally.
        var notifications = 0;
        void Count(object? sender, ResourcesChangedEventArgs e) => notifications++;
        Application.Current!.ResourcesChanged += Count;
        try
        {
            SelectLanguage("it");
            Assert.InRange(notifications, 1, 2); // the old strings leave and the new arrive, not one per string
            // Looking the key up through the window shows the new string reached the resources the
            // window resolves.
            Assert.Equal(AvaloniaLocalizationService.AllStrings["it"]["Nav_Projects"], window.FindResource("Nav_Projects"));
            // The Speech to text category key is expected to still read in English after the
            // switch to Italian.
            Assert.Equal(AvaloniaLocalizationService.AllStrings["en"]["Settings_Cat_SpeechToText"], window.FindResource("Settings_Cat_SpeechToText"));
        }
        finally
        {
            Application.Current!.ResourcesChanged -= Count;
            Vm.SelectedLanguageIndex = before;
            window.Close();
        }
    }

    [AvaloniaFact]
    public void The_category_list_follows_a_language_switch()
    {
        var before = Vm.SelectedLanguageIndex;
        var window = OpenSettings(SettingsCategory.General);
        try
        {
            SelectLanguage("it");
            // Matches a literal Italian label among the TextBlocks inside the category list items.
            Assert.Contains(Page.FindControl<ListBox>("CategoryList")!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Generale");
        }
        finally
        {
            Vm.SelectedLanguageIndex = before;
            window.Close();
        }
    }

    [AvaloniaFact]
    public void General_shows_a_label_on_every_row_and_the_logger_built_at_start_applies_its_log_settings()
    {
        var window = OpenSettings(SettingsCategory.General);
        // Looked up once and reused, since the category does not change in this test.
        var panel = ShownPanel();
        try
        {
            // Only visible TextBlocks not created by a control template are checked, and each of
            // them must carry text.
            Assert.All(panel.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && t.TemplatedParent is null), t => Assert.False(string.IsNullOrEmpty(t.Text)));
            // The exact type match skips subclasses of Button, so only plain buttons must have
            // content.
            Assert.All(panel.GetVisualDescendants().OfType<Button>().Where(b => b.GetType() == typeof(Button)), b => Assert.NotNull(b.Content));
            var categories = Page.FindControl<ListBox>("CategoryList")!;
            // The SpeechToText entry is scrolled into view so its item exists before its text is
            // searched.
            categories.ScrollIntoView(SettingsCategory.SpeechToText);
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(categories.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Speech to text");

            // Single asserts the panel has exactly one ToggleSwitch. Turning it on with the Debug
            // level sets the values a newly built logger should read.
            panel.GetVisualDescendants().OfType<ToggleSwitch>().Single().IsChecked = true;
            panel.GetVisualDescendants().OfType<FlatDropdown>().Single(d => d.ItemsSource == Vm.Settings.LogLevelOptions).SelectedItem = "Debug";
            // A fresh ConfigurationService is passed, so the logger sees these values only if the
            // UI changes were already stored.
            using var logger = Program.CreateLogger(new ConfigurationService());
            Assert.True(logger.IsEnabled(LogEventLevel.Debug));
            // Console.Out is swapped for a StringWriter only around the log call and restored in
            // finally, so a failing call cannot leave later output going into the buffer.
            var stdout = Console.Out;
            var console = new StringWriter();
            Console.SetOut(console);
            try { logger.Debug("console sink check"); }
            finally { Console.SetOut(stdout); }
            Assert.Contains("console sink check", console.ToString());
        }
        finally
        {
            (Vm.Settings.ConsoleLoggingEnabled, Vm.Settings.MinLogLevel) = (false, nameof(LogEventLevel.Information));
            window.Close();
        }
    }

    [AvaloniaFact]
    public void A_saved_computer_use_model_survives_opening_Settings()
    {
        // Uses a plain Window holding only a SettingsPage, with the model id set on the view model
        // before the page is created.
        var vm = Vm;
        var before = vm.CuModelId;
        vm.CuModelId = "gpt-4o-mini";
        var page = new SettingsPage();
        var window = new Window { DataContext = vm, Content = page };
        try
        {
            window.Show();
            // Opening the Editor category builds its bindings; they must not overwrite the stored
            // model id.
            page.FindControl<ListBox>("CategoryList")!.SelectedItem = SettingsCategory.Editor;
            Dispatcher.UIThread.RunJobs();
            // A new ConfigurationService reads the stored value, so this shows the saved id is
            // unchanged after the page opened.
            Assert.Equal("gpt-4o-mini", new ConfigurationService().GetSetting("ComputerUse:ModelId"));
            // Some visible ComboBox must also show the saved id as its selected value.
            Assert.Contains(page.GetVisualDescendants().OfType<ComboBox>(), c => c.IsEffectivelyVisible && Equals(c.SelectedValue, "gpt-4o-mini"));
        }
        finally
        {
            window.Close();
            vm.CuModelId = before;
        }
    }

    [AvaloniaFact]
    public void An_agent_path_to_a_file_that_is_not_executable_shows_not_found()
    {
        // The file sits in a fresh temp folder and is named claude but holds plain text, so it
        // exists without being a program.
        var file = Path.Combine(Directory.CreateTempSubdirectory("settings-agent-").FullName, "claude");
        File.WriteAllText(file, "not a program");
        var window = OpenSettings(SettingsCategory.Connection);
        var before = Vm.CliClaudeCodePath;
        try
        {
            // The path box is found by its placeholder starting with "claude".
            var pathBox = ShownPanel().GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText?.StartsWith("claude") == true);
            pathBox.Text = file;
            Dispatcher.UIThread.RunJobs();
            // Takes the first TextBlock with the exact text, so both labels must exist in the
            // panel; the check is on effective visibility, not on presence.
            bool Shown(string text) => ShownPanel().GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text).IsEffectivelyVisible;
            Assert.True(Shown("not found") && !Shown("detected"));
        }
        finally
        {
            Vm.CliClaudeCodePath = before;
            window.Close();
        }
    }

    [AvaloniaFact]
    public void The_color_mode_box_reads_in_the_language_switched_to()
    {
        var before = Vm.SelectedLanguageIndex;
        var window = OpenSettings(SettingsCategory.General);
        try
        {
            // The colour mode box is the only ComboBox whose first item is a ComboBoxItem, which
            // sets it apart from bound lists.
            var box = ShownPanel().GetVisualDescendants().OfType<ComboBox>().Single(c => c.Items.FirstOrDefault() is ComboBoxItem);
            // Switching to Italian and then back to English checks that the box text follows the
            // language in both directions.
            foreach (var code in new[] { "it", "en" })
            {
                SelectLanguage(code);
                // Searches the box's own visual tree, so the text actually displayed is checked,
                // not only the resource.
                Assert.Contains(box.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == AvaloniaLocalizationService.AllStrings[code]["Settings_ColorLight"]);
            }
        }
        finally
        {
            Vm.SelectedLanguageIndex = before;
            window.Close();
        }
    }
}
