using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Models.Integrations;

/// <summary>A connected account of an integration (e.g. a Slack workspace) with the token it was connected with.</summary>
public sealed record IntegrationAccount(string Id, string DisplayName, string Token = "");

/// <summary>Composio MCP hub settings.</summary>
public partial class ComposioSettings : ObservableObject
{
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private string _mcpUrl = "";
}
