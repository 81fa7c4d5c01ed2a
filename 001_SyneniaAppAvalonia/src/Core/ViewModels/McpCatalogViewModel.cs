using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Models.Mcp;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel that browses the MCP server catalogue; Select picks the entry to configure.</summary>
public partial class McpCatalogViewModel : ObservableObject
{
    [ObservableProperty] private McpCatalogServer? _selectedServer;

    [RelayCommand]
    private void Select(McpCatalogServer? server) => SelectedServer = server;
}
