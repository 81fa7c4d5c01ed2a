namespace Synenia.App.Core.Services.Knowledge;

/// <summary>One retrieval hit: the source file and the heading path inside it.</summary>
public record RagHit(string FileName, string FilePath, string? HeadingPath = null);
