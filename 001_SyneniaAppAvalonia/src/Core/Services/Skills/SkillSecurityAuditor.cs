using Synenia.App.Core.Services.Sandbox;

namespace Synenia.App.Core.Services.Skills;

/// <summary>Security audit of a skill's files before it is installed or updated.</summary>
public sealed class SkillSecurityAuditor(SandboxService sandbox, ConfigurationService? config, Func<string?> pluginsRootResolver)
{
    public SandboxService Sandbox { get; } = sandbox;
    public ConfigurationService? Config { get; } = config;
    public string? PluginsRoot => pluginsRootResolver();
}
