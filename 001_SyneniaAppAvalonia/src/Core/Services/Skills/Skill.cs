namespace Synenia.App.Core.Services.Skills;

/// <summary>Where a skill lives: the agent's own skills folder, the open workspace, or the legacy global folder.</summary>
public enum SkillScope { Agent, Workspace, Global }

/// <summary>One skill: a folder holding a SKILL.md with name/description frontmatter.</summary>
public sealed record Skill
{
    public string Identifier { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string Path { get; init; } = "";
    public SkillScope Scope { get; init; }
    public string? Source { get; init; }
    public IReadOnlyList<string> AllowedTools { get; init; } = [];
    public string Id => Identifier;
    public string FilePath => System.IO.Path.Combine(Path, "SKILL.md");
}

/// <summary>A saved copy of a skill folder taken before a save or an update.</summary>
public sealed record Snapshot(string Path, DateTime CreatedAt);

/// <summary>A file of a fetched skill, as shown in the audit dialog.</summary>
public sealed record CandidateFile(string RelativePath, long Size, string ContentSha256, string GateKind);

/// <summary>A skill fetched for import, with the files it brings and where it came from.</summary>
public sealed record SkillPreview(Skill Skill, string? Source, string? CommitSha, CandidateFile[] Files);

/// <summary>The re-fetched files of an installed skill's source.</summary>
public sealed record UpdatePreview(IReadOnlyList<CandidateFile> Files, string? Source, string? CommitSha);

/// <summary>An available update of an installed skill.</summary>
public sealed record UpdateInfo(Skill Skill, UpdatePreview Preview);
