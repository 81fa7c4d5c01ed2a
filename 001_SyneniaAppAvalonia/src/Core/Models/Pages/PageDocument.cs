namespace Synenia.App.Core.Models.Pages;

/// <summary>A Markdown page of the vault: its slug, title and source file.</summary>
public sealed record PageDocument(string Slug, string Title, string SourcePath);
