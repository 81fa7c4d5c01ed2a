/*
 * Builds the app's one dependency-injection container. Every service, settings panel and page view
 * model is registered as a singleton except SkillImportViewModel, which is transient, so all other
 * consumers of a type share one instance for the app's lifetime. Two services are resolved eagerly
 * before the provider is returned, so their constructors run at startup rather than on first use.
 */
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.ViewModels.Pages;
using Synenia.App.Avalonia.ViewModels.Vault;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.ComputerUse;
using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.Services.RestApi;
using Synenia.App.Core.Services.Skills;
using Synenia.App.Core.Services.Llm;
using Synenia.App.Core.Services.Pages;
using Synenia.App.Core.Services.Vault;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia;

/// <summary>Registers every service and view model the app resolves; built once the Application exists.</summary>
public static class CompositionRoot
{
    /// <summary>
    /// Returns the concrete ServiceProvider, which App keeps in its Services property for later
    /// lookups such as the main window's view model.
    /// </summary>
    public static ServiceProvider Build()
    {
        var s = new ServiceCollection();

        // Services
        s.AddSingleton<ConfigurationService>();
        s.AddSingleton<AvaloniaLocalizationService>();
        s.AddSingleton<AvaloniaThemeService>();
        // Interface registrations let core code ask for an abstraction such as IDispatcherService
        // or a dialog service, while the container builds the Avalonia implementation behind it.
        s.AddSingleton<IDispatcherService, AvaloniaDispatcherService>();
        s.AddSingleton<IMessageDialogService, AvaloniaMessageDialogService>();
        s.AddSingleton<IFileDialogService, AvaloniaFileDialogService>();
        s.AddSingleton<IWindowService, AvaloniaWindowService>();
        s.AddSingleton<CliProcessService>();
        s.AddSingleton<McpServerService>();
        s.AddSingleton<McpClientService>();
        s.AddSingleton<UpdateService>();
        s.AddSingleton<CommandPaletteService>();
        s.AddSingleton<ComputerUseAgent>();
        s.AddSingleton<KnowledgeSettings>();
        s.AddSingleton<ImageSettings>();
        s.AddSingleton<AiEditorActionsService>();
        s.AddSingleton<VaultLifecycleService>();
        s.AddSingleton<PagesService>();
        s.AddSingleton<PageTemplateRegistry>();
        s.AddSingleton<IndexingService>();
        s.AddSingleton<BackgroundIndexerService>();
        s.AddSingleton<GraphLayoutService>();
        s.AddSingleton<GraphAlgorithmsService>();
        s.AddSingleton<WikiLinkService>();
        s.AddSingleton<TrustLayerService>();
        s.AddSingleton<SkillsSettings>();
        s.AddSingleton<SkillLibrary>();
        s.AddSingleton<SkillSourceClient>();
        s.AddSingleton<OpenApiImportService>();
        s.AddSingleton<IDesktopInputDevice, InputDeviceStub>();
        s.AddSingleton<Synenia.Engine.Routines.RoutineEngine>();
        // The interface is mapped through a factory to the concrete RoutineEngine registration, so
        // asking for either type yields the same instance. A separate AddSingleton<IRoutineEngine,
        // RoutineEngine> would create a second, independent engine.
        s.AddSingleton<Synenia.Engine.Routines.IRoutineEngine>(sp => sp.GetRequiredService<Synenia.Engine.Routines.RoutineEngine>());

        // Settings panels
        s.AddSingleton<SettingsViewModel>();
        s.AddSingleton<VaultLicenseSettingsViewModel>();
        s.AddSingleton<LlmSettingsViewModel>();
        s.AddSingleton<SkillSchedulerViewModel>();
        s.AddSingleton<RagStatusViewModel>();
        s.AddSingleton<OllamaSettingsViewModel>();
        s.AddSingleton<DatabaseBridgeSettingsViewModel>();
        s.AddSingleton<McpClientSettingsViewModel>();
        s.AddSingleton<McpCatalogViewModel>();
        s.AddSingleton<AgentBridgeViewModel>();
        s.AddSingleton<RestApiSettingsViewModel>();
        s.AddSingleton<EmailRagSettingsViewModel>();
        s.AddSingleton<SkillsSettingsViewModel>();
        s.AddSingleton<SandboxSettingsViewModel>();
        s.AddSingleton<OnboardingViewModel>();
        s.AddSingleton<ProfileSettingsViewModel>();
        s.AddSingleton<SwissTrustLayerSettingsViewModel>();
        // Transient, so every resolution builds a new SkillImportViewModel instead of sharing one.
        s.AddTransient<SkillImportViewModel>();

        // Shell and pages
        s.AddSingleton<SidebarViewModel>();
        // App resolves this to become the main window's DataContext. As a singleton, the window
        // and any other consumer see the same instance.
        s.AddSingleton<MainWindowViewModel>();
        s.AddSingleton<ProjectsViewModel>();
        s.AddSingleton<PagesPageViewModel>();
        s.AddSingleton<CommandCenterViewModel>();
        s.AddSingleton<IntegrationsPageViewModel>();
        s.AddSingleton<MailViewModel>();
        s.AddSingleton<MailSignaturesViewModel>();
        s.AddSingleton<CalendarViewModel>();
        s.AddSingleton<ContactsViewModel>();
        s.AddSingleton<AgendaViewModel>();
        s.AddSingleton<SkillsManagerViewModel>();
        s.AddSingleton<RoutinesViewModel>();
        s.AddSingleton<TwinInspectorViewModel>();
        s.AddSingleton<KnowledgeTwinPageViewModel>();
        s.AddSingleton<CodeGraphPageViewModel>();
        s.AddSingleton<ScheduledChatsViewModel>();
        s.AddSingleton<ProcessesViewModel>();
        s.AddSingleton<BridgeConnectionsViewModel>();
        s.AddSingleton<BmdViewModel>();
        s.AddSingleton<NetworkDrivesViewModel>();
        s.AddSingleton<OllamaManagementViewModel>();

        // Building the provider constructs nothing yet. Singletons are created on their first
        // resolution, which is why the two services below are requested explicitly.
        var provider = s.BuildServiceProvider();
        // Fills the Application resources with the strings and sets L's provider before any view asks for text.
        provider.GetRequiredService<AvaloniaLocalizationService>();
        // Due scheduled chats run while the app runs.
        provider.GetRequiredService<ScheduledChatsViewModel>();
        return provider;
    }
}
