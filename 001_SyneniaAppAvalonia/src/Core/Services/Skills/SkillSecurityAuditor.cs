using System.Security.Cryptography;
using Synenia.App.Core.Services.Sandbox;

namespace Synenia.App.Core.Services.Skills;

/// <summary>Security audit of a skill's files before it is installed or updated.</summary>
public sealed class SkillSecurityAuditor(SandboxService sandbox, ConfigurationService? config, Func<string?> pluginsRootResolver)
{
    private const long LargeFileBytes = 1024 * 1024;

    public SandboxService Sandbox { get; } = sandbox;
    public ConfigurationService? Config { get; } = config;
    public string? PluginsRoot => pluginsRootResolver();

    /// <summary>Each file of a fetched skill with its size, SHA-256 and gate kind.</summary>
    public static CandidateFile[] Inspect(IReadOnlyDictionary<string, byte[]> files) =>
        files.OrderBy(f => f.Key, StringComparer.Ordinal)
            .Select(f => new CandidateFile(f.Key, f.Value.LongLength, Convert.ToHexStringLower(SHA256.HashData(f.Value)), SandboxService.GateKindOf(f.Key, f.Value)))
            .ToArray();

    /// <summary>What the reviewer should look at: scripts, binaries, large files and where the skill will be trusted.</summary>
    public IReadOnlyList<string> Findings(IEnumerable<(string RelativePath, long Size, string GateKind)> files)
    {
        var allowed = Config?.GetList("Sandbox:AllowedApps") ?? [];
        var list = new List<string>();
        foreach (var (path, size, gate) in files)
        {
            if (gate == "script")
                list.Add($"{path}: script, runs only inside the sandbox (allowed programs: {(allowed.Count == 0 ? "none" : string.Join(", ", allowed))})");
            else if (gate == "binary")
                list.Add($"{path}: binary file, its content cannot be reviewed");
            if (size > LargeFileBytes)
                list.Add($"{path}: large file ({size:N0} bytes)");
        }
        if (!files.Any(f => f.RelativePath == "SKILL.md"))
            list.Add("No SKILL.md among the files.");
        if (PluginsRoot is { Length: > 0 } root)
            list.Add($"Approval is recorded in the trust database under {root}.");
        return list;
    }
}
