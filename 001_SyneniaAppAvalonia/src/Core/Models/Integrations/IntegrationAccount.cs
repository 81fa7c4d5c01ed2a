using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Models.Integrations;

/// <summary>A connected account of an integration (e.g. a Slack workspace).</summary>
public sealed record IntegrationAccount(string Id, string DisplayName);

/// <summary>Composio MCP hub settings.</summary>
public partial class ComposioSettings : ObservableObject
{
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _mcpUrl = "";
}
