using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.ComputerUse;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>View model of the Computer Use page, holding the agent and the services it runs with.</summary>
public partial class ComputerUseViewModel : ObservableObject
{
    private readonly ComputerUseAgent _agent;
    private readonly ConfigurationService _config;
    private readonly IDispatcherService _dispatcher;
    private readonly IWindowService _windowService;

    public ComputerUseViewModel(ComputerUseAgent agent, ConfigurationService config, IDispatcherService dispatcher, IWindowService windowService)
    {
        _agent = agent;
        _config = config;
        _dispatcher = dispatcher;
        _windowService = windowService;
    }
}

/// <summary>A Computer Use LLM provider in the settings picker.</summary>
public record ComputerUseProviderItem(string Id, string DisplayName);

/// <summary>A model of the chosen Computer Use provider in the settings picker.</summary>
public record ComputerUseModelItem(string Id, string DisplayName);
