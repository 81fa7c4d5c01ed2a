using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the MCP client servers.</summary>
public partial class McpClientSettingsViewModel : ObservableObject
{
}
