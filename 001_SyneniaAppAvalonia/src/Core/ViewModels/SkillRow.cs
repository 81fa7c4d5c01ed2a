using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Core.ViewModels;

/// <summary>A skill in the skills manager's lists.</summary>
public partial class SkillRow(Skill skill) : ObservableObject
{
    public Skill Skill { get; } = skill;
    public bool IsBuiltIn { get; init; }
    [ObservableProperty] private bool _isHiddenInWorkspace;
    [ObservableProperty] private bool _isDisabled;
    public string SourceBadge => Skill.Source is { Length: > 0 } ? "git" : Skill.Scope switch
    {
        SkillScope.Workspace => "project",
        SkillScope.Global => "global",
        _ => "personal",
    };
    public IReadOnlyList<string> AllowedToolsList => Skill.AllowedTools;
    public bool HasAllowedTools => AllowedToolsList.Count > 0;
}

/// <summary>A SKILL.md that could not be read, with the reason.</summary>
public sealed record InvalidSkillRow(string Source, string Error);
