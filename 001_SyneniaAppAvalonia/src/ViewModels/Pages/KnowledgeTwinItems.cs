using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Avalonia.ViewModels.Pages;

/// <summary>A knowledge twin: a named body of expertise, built from a knowledge docs folder.</summary>
public sealed record KnowledgeTwin(string Name, string? Description, string Folder, DateTime CreatedAt, bool Archived = false);

/// <summary>One twin card of the knowledge twin list.</summary>
public partial class KnowledgeTwinCard : ObservableObject
{
    public KnowledgeTwinCard(KnowledgeTwin twin) => Twin = twin;

    public KnowledgeTwin Twin { get; }
    public string StatusDisplay { get; init; } = "";
    public bool IsImported { get; init; }
    public string MaturityDisplay { get; init; } = "";
    public string FreshnessLabel { get; init; } = "";
    public string CreatedDisplay { get; init; } = "";
    public IReadOnlyList<string> ExpertiseSample { get; init; } = Array.Empty<string>();

    [ObservableProperty] private bool _isActive = true;
}

/// <summary>An entry of the knowledge docs folder (a finding with its next step); Path is its file.</summary>
public sealed record KnowledgeEntry(string Title, string Category, string Impact, string Rationale, string NextStep, string Path);

/// <summary>A user correction of the twin: the field it overrides and the corrected text.</summary>
public sealed record KnowledgeCorrection(string TargetField, string CorrectionText);

/// <summary>A detail record (episode or entity) that can be opened in a knowledge twin detail tab.</summary>
public partial class KnowledgeTwinDetailViewModel : ObservableObject
{
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string FilePath { get; init; } = "";
    public Action<string>? Open { get; init; }

    [RelayCommand]
    private void OpenInKnowledgeTwinDetailTab() => Open?.Invoke(FilePath);
}

/// <summary>One row of the knowledge twin browser.</summary>
public partial class KnowledgeTwinRowViewModel : ObservableObject
{
    public string PageKey { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string FilePath { get; init; } = "";
    public Action<string>? Open { get; init; }

    [ObservableProperty] private bool _isBodyExpanded;

    [RelayCommand]
    private void OpenInKnowledgeTwinTab() => Open?.Invoke(FilePath);
}

/// <summary>Kind of a SPARQL SELECT result row: a quoted statement or a plain record.</summary>
public enum SelectSparqlRowType
{
    Quoted,
    Record
}

/// <summary>A SPARQL quad result row of the selected twin entry.</summary>
public partial class KnowledgeTwinQuadRowViewModel : ObservableObject
{
    public SelectSparqlRowType ResultType { get; init; }
    public KnowledgeTwinDetailViewModel? QuotedEpisode { get; init; }
    public KnowledgeTwinDetailViewModel? QuotedEntity { get; init; }
    public string Subject { get; init; } = "";
    public string Predicate { get; init; } = "";
    public string Object { get; init; } = "";
    public KnowledgeTwinDetailViewModel? Record { get; init; }

    [RelayCommand]
    private void OpenInKnowledgeTwinDetailTab() => Record?.OpenInKnowledgeTwinDetailTabCommand.Execute(null);
}
