using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>A skill found in a GitHub repository, ticked for import.</summary>
public partial class GitHubCandidateRow : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    public string Description { get; init; } = "";
}

/// <summary>A skill offered by a catalog source.</summary>
public sealed record CatalogSkillRow(string Name, string Description, string SourceLabel, bool IsRemoteOnly);

/// <summary>An MCP server found in the smithery.ai registry.</summary>
public sealed record SmitheryServerRow(string DisplayName, string Description, string ConnectionSummary);
