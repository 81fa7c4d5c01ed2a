using System.Text.Json;

namespace Synenia.App.Core.Services.Skills;

/// <summary>One approved installation in a skill's trust database.</summary>
public sealed record TrustRecord(string Source, string Sha, string Name, DateTime InstalledAt);

/// <summary>The per-skill trust database (.trust_db.json): which source and commit the user approved.</summary>
public static class SkillTrustService
{
    private const string FileName = ".trust_db.json";

    /// <summary>
    /// A blank folder gives null rather than a relative ".trust_db.json".
    /// </summary>
    public static string? ComputeTrustDbPath(string pluginDir) =>
        string.IsNullOrWhiteSpace(pluginDir) ? null : Path.Combine(pluginDir, FileName);

    public static IReadOnlyList<TrustRecord> GetInstallationRecords(string trustDbPath)
    {
        if (!File.Exists(trustDbPath)) return [];
        // A missing file or invalid JSON reads as no records. Other I/O errors reach the caller.
        try { return JsonSerializer.Deserialize<List<TrustRecord>>(File.ReadAllText(trustDbPath)) ?? []; }
        catch (JsonException) { return []; }
    }

    public static void RecordInstallation(string trustDbPath, string source, string sha, string pluginDir)
    {
        var records = GetInstallationRecords(trustDbPath).ToList();
        // Records are appended, never replaced, so the last one is the newest. Name is the folder
        // name, which VerifySkillAgainstTrustDb matches against.
        records.Add(new TrustRecord(source, sha, Path.GetFileName(Path.TrimEndingDirectorySeparator(pluginDir)), DateTime.UtcNow));
        Directory.CreateDirectory(Path.GetDirectoryName(trustDbPath)!);
        File.WriteAllText(trustDbPath, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>True when the trust database at referencePath (inside pluginRoot) holds an approval of this identifier from any source.</summary>
    public static (bool Ok, string Reason) VerifySkillAgainstTrustDb(string pluginRoot, string identifier, string referencePath)
    {
        // The trailing separator keeps "plugins2/..." from passing as inside "plugins". The prefix
        // check is case-sensitive.
        var root = Path.GetFullPath(pluginRoot) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(referencePath).StartsWith(root, StringComparison.Ordinal))
            return (false, "trust database outside the plugins folder");
        var match = GetInstallationRecords(referencePath)
            .FirstOrDefault(r => string.Equals(r.Name, identifier, StringComparison.OrdinalIgnoreCase));
        return match is null ? (false, "not in trust database") : (true, $"approved from {match.Source}");
    }
}
