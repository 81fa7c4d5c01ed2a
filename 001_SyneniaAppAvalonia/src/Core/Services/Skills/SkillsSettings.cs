namespace Synenia.App.Core.Services.Skills;

/// <summary>Skill settings: the plugins folder whose skills are trusted automatically.</summary>
public sealed class SkillsSettings
{
    public string? AutoTrustDirectory { get; set; }
}
