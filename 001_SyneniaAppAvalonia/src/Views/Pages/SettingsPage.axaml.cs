/*
 * Code-behind for the settings page: the constructor wires item and panel templates onto the lists
 * declared in markup, and two click handlers act on them. One handler opens a reference link taken
 * from the clicked button's Tag. The other resolves an OpenAPI importer from the application's
 * service provider, shows a modal import dialog, and passes its result to the REST API settings
 * view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Dialogs;
using Synenia.App.Core.Services.RestApi;
using Synenia.App.Core.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using Serilog;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Shared by all instances; each entry logged here carries SettingsPage as its Serilog source
    /// context.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<SettingsPage>();

    /// <summary>Every settings category, in the order the category list shows them.</summary>
    public static IReadOnlyList<SettingsCategory> Categories { get; } = Enum.GetValues<SettingsCategory>();

    public SettingsPage()
    {
        InitializeComponent();
        // Each label follows the language resources, so a language switch renames the list as it
        // does the rest of the page.
        CategoryList.ItemTemplate = new FuncDataTemplate<SettingsCategory>((category, _) =>
        {
            var text = new TextBlock();
            // The resource key is "Settings_Cat_" plus the enum member's name; if that resource is
            // missing or not a string, the label falls back to the bare member name.
            text.Bind(TextBlock.TextProperty, text.GetResourceObservable("Settings_Cat_" + category, label => label as string ?? category.ToString()));
            return text;
        });

        // The list templates are the page's own builders; their command bindings climb to the
        // enclosing ItemsControl or to this page.
        static FuncDataTemplate<object> Template(Func<IServiceProvider, object> build) => new((_, _) => (Control)build(null!));
        IgnoredDirsList.ItemTemplate = Template(ItemTemplates.BuildIgnoredDirChip);
        IgnoredDirsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemTemplates.BuildWrapPanel(null!));
        CatalogSourcesList.ItemTemplate = Template(ItemTemplates.BuildCatalogSourceRow);
        TrustedSourcesList.ItemTemplate = Template(ItemTemplates.BuildTrustedSourceRow);
        McpCatalogList.ItemTemplate = Template(ItemTemplates.BuildMcpCatalogCard);
        EmailRagAccounts.ItemTemplate = Template(ItemTemplates.BuildEmailRagAccountCard);
        RestApiList.ItemTemplate = Template(ItemTemplates.BuildRestApiRow);
        SandboxDomainsList.ItemTemplate = Template(ItemTemplates.BuildAllowedDomainChip);
        SandboxDomainsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemTemplates.BuildWrapPanel(null!));
        SandboxAppsList.ItemTemplate = Template(ItemTemplates.BuildAllowedAppChip);
        SandboxAppsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemTemplates.BuildAppsWrapPanel(null!));
        LlmModelList.ItemTemplate = Template(ItemTemplates.BuildLlmModelRow);
        LlmLinkList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildLlmReferenceLink());
        AgentBridgeCards.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildAgentBridgeCard());
        McpServerList.ItemTemplate = Template(SettingsPageLegacy.ItemTemplates.BuildMcpServerRow);
        AccountList.ItemTemplate = new FuncDataTemplate<object>((_, _) => SettingsPageLegacy.BuildAccountItem());
    }

    private void OpenLlmReferenceLink_Click(object? sender, RoutedEventArgs e)
    {
        // The URL travels in the button's Tag; a missing, non-string or blank Tag is ignored
        // silently.
        if (sender is not Button btn || btn.Tag is not string url || string.IsNullOrWhiteSpace(url))
            return;
        try
        {
            // Shell execution hands the URL to the system's default handler rather than starting
            // it as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is logged and swallowed so a bad link cannot escape this event handler.
            Logger.Warning(ex, "Could not open LLM reference URL {Url}", url);
        }
    }

    private async void OpenApiImport_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog needs an owning Window to be shown modally, so without one nothing happens.
        if (TopLevel.GetTopLevel(this) is not Window window)
            return;

        if (Application.Current is not App app)
        {
            Logger.Warning("OpenAPI import: service provider unavailable.");
            return;
        }

        var services = app.Services;
        if (services is null)
        {
            Logger.Warning("OpenAPI import: service provider unavailable.");
            return;
        }

        var importer = services.GetService<OpenApiImportService>();
        // Only works when the page's DataContext is the main window view model and its REST API
        // settings are the concrete view model type.
        var settingsVm = (DataContext as MainWindowViewModel)?.RestApiSettings as RestApiSettingsViewModel;
        if (importer is null || settingsVm is null)
        {
            // The two flags record which of the dependencies was missing, without logging the
            // objects themselves.
            Logger.Warning("OpenAPI import: dependencies not resolved (importer={Imp}, vm={Vm}).",
                importer is not null, settingsVm is not null);
            return;
        }

        var dialog = new OpenApiImportDialog(importer);
        var result = await dialog.ShowDialog<OpenApiImportDialog.Result?>(window);
        // A null result means the dialog closed without an import, so the settings stay unchanged.
        if (result is null)
            return;

        // ReplaceExisting from the dialog decides whether the imported entries replace the current
        // ones or are added to them.
        await settingsVm.AppendImportedAsync(result.ImportResult, result.ReplaceExisting);
    }
}
