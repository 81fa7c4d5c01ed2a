/*
 * Finds skill folders under up to three roots and stores each skill's state outside its SKILL.md.
 * Scan walks the scopes through RootOf, and Read hands each SKILL.md to Parse, which builds a
 * Skill whose Identifier is its folder name. Disabled skills are a settings list of full folder
 * paths, hidden skills a per-workspace JSON list of identifiers, and snapshots timestamped copies
 * under the root's .snapshots folder. Install writes fetched files, and TakeSnapshot and Restore
 * move whole folders through CopyDir.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Synenia.App.Core.Services.Skills;

/// <summary>
/// Finds skills (folders holding a SKILL.md) in the personal folder (the auto-trust folder, else %APPDATA%/.claude/skills),
/// the workspace's .agents/skills/ and the legacy global folder (&lt;data&gt;/skills), and keeps their state: disabled
/// (settings), hidden in a workspace (.synenia/skills/.allowlist.json) and snapshots (&lt;root&gt;/.snapshots/&lt;id&gt;/).
/// </summary>
public sealed class SkillLibrary(ConfigurationService config, SkillsSettings settings)
{
    /// <summary>
    /// The settings list holds full folder paths, not identifiers, so same-named skills in
    /// different roots are disabled separately.
    /// </summary>
    private const string DisabledKey = "Skills:Disabled";
    private const int MaxSnapshots = 5;
    private static readonly FrontmatterService Frontmatter = new();

    /// <summary>
    /// The auto-trust directory, when set, replaces the default personal folder under the roaming
    /// application data folder.
    /// </summary>
    public string PersonalRoot => settings.AutoTrustDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".claude", "skills");
    public string GlobalRoot => Path.Combine(config.StoragePath, "skills");
    public static string WorkspaceRoot(string workspace) => Path.Combine(workspace, ".agents", "skills");

    /// <summary>
    /// Workspace scope has no root without a workspace, and Scan then skips it. Global is the
    /// fallback branch.
    /// </summary>
    public string? RootOf(SkillScope scope, string? workspace) => scope switch
    {
        SkillScope.Agent => PersonalRoot,
        SkillScope.Workspace => string.IsNullOrEmpty(workspace) ? null : WorkspaceRoot(workspace),
        _ => GlobalRoot,
    };

    /// <summary>
    /// The first character must be a letter, digit or underscore, and later ones may add '.' and
    /// '-'. So ".." and "-x" fail, and so does anything with a slash.
    /// </summary>
    public static bool IsValidIdentifier(string id) => Regex.IsMatch(id, @"^[\w][\w.-]*$");

    /// <summary>The folder name for a skill name: lower case, spaces and characters not allowed in file names become '-'.</summary>
    public static string ToIdentifier(string name) =>
        string.Join("-", name.ToLowerInvariant().Split(Path.GetInvalidFileNameChars().Append(' ').ToArray(), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The skills of every scope, and the SKILL.md files that could not be read with the reason.</summary>
    public (List<Skill> Skills, List<(string Source, string Error)> Invalid) Scan(string? workspace)
    {
        var skills = new List<Skill>();
        var invalid = new List<(string, string)>();
        // Scopes are visited in declaration order, Agent, Workspace, then Global, with folders
        // sorted within each. A skill id present in two roots appears twice.
        foreach (var scope in Enum.GetValues<SkillScope>())
        {
            if (RootOf(scope, workspace) is not { } root || !Directory.Exists(root)) continue;
            foreach (var dir in Directory.GetDirectories(root).Order())
            {
                var name = Path.GetFileName(dir);
                // Skips .snapshots and other dot folders, the backups folder made by Restore, and
                // folders without a SKILL.md.
                if (name.StartsWith('.') || name == "backups" || !File.Exists(Path.Combine(dir, "SKILL.md"))) continue;
                var (skill, error) = Read(dir, scope);
                if (skill is not null) skills.Add(skill);
                else invalid.Add((Path.Combine(dir, "SKILL.md"), error!));
            }
        }
        return (skills, invalid);
    }

    public (Skill? Skill, string? Error) Read(string dir, SkillScope scope)
    {
        string text;
        // Only IOException becomes an entry in the invalid list; any other exception propagates
        // out of Scan.
        try { text = File.ReadAllText(Path.Combine(dir, "SKILL.md")); }
        catch (IOException e) { return (null, e.Message); }
        return Parse(text, dir, scope);
    }

    /// <summary>Reads the name/description/allowed-tools frontmatter of a SKILL.md; a SKILL.md without a name is invalid.</summary>
    public (Skill? Skill, string? Error) Parse(string text, string dir, SkillScope scope)
    {
        var (fm, _) = Frontmatter.Parse(text);
        if (fm is null) return (null, "SKILL.md has no YAML frontmatter (--- name/description ---)");
        // Keys are looked up ignoring case, and one pair of surrounding quotes is stripped from
        // each value, so name: "My Skill" reads as My Skill.
        var props = Frontmatter.ParseProperties(fm).ToDictionary(p => p.Key, p => p.Value.Trim('"', '\''), StringComparer.OrdinalIgnoreCase);
        if (!props.TryGetValue("name", out var name) || name.Length == 0) return (null, "frontmatter has no 'name'");
        // The trailing separator is trimmed first, so "skills/foo/" still gives "foo".
        var id = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
        // allowed-tools "[Read, Write]" gives ["Read", "Write"]. A missing key gives an empty
        // list.
        var tools = props.GetValueOrDefault("allowed-tools", "").Trim('[', ']')
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The source is looked up under the personal root for every scope, and the last
        // installation record wins. An empty source or "paste" leaves Source null.
        var source = SkillTrustService.GetInstallationRecords(Path.Combine(PersonalRoot, id, ".trust_db.json")).LastOrDefault()?.Source;
        return (new Skill
        {
            Identifier = id,
            Name = name,
            Description = props.GetValueOrDefault("description", ""),
            Path = dir,
            Scope = scope,
            Source = string.IsNullOrEmpty(source) || source == "paste" ? null : source,
            AllowedTools = tools,
        }, null);
    }

    /// <summary>Writes a skill's files into &lt;root&gt;/&lt;id&gt;/ and returns the folder.</summary>
    public static string Install(string root, string id, IReadOnlyDictionary<string, byte[]> files)
    {
        if (!IsValidIdentifier(id)) throw new ArgumentException($"Invalid skill id '{id}'");
        var dir = Path.Combine(root, id);
        // The trailing separator makes the prefix test below reject a sibling folder such as
        // "foobar" next to "foo".
        var full = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        foreach (var (rel, data) in files)
        {
            // A relative path such as "../x" resolves outside the skill folder and fails the
            // prefix test.
            var target = Path.GetFullPath(Path.Combine(dir, rel));
            if (!target.StartsWith(full, StringComparison.Ordinal)) throw new ArgumentException($"File '{rel}' lies outside the skill folder");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, data);
        }
        return dir;
    }

    // Disabled skills: their folders, kept in the settings so the choice survives a restart.
    private List<string> DisabledPaths() => config.GetList(DisabledKey);

    /// <summary>
    /// Both sides use full paths, so a relative and an absolute form of the same folder compare
    /// equal.
    /// </summary>
    public bool IsDisabled(Skill skill) => DisabledPaths().Contains(Path.GetFullPath(skill.Path));

    public void SetDisabled(Skill skill, bool disabled)
    {
        var list = DisabledPaths();
        // Removing before adding keeps each path in the list at most once.
        list.Remove(Path.GetFullPath(skill.Path));
        if (disabled) list.Add(Path.GetFullPath(skill.Path));
        config.SetList(DisabledKey, list);
    }

    // Skills hidden from the agent in one workspace: <workspace>/.synenia/skills/.allowlist.json {"hidden": [ids]}.
    private static string AllowlistFile(string workspace) => Path.Combine(workspace, ".synenia", "skills", ".allowlist.json");

    private static List<string> Hidden(string workspace)
    {
        var file = AllowlistFile(workspace);
        if (!File.Exists(file)) return [];
        // A missing file or a missing "hidden" key means nothing is hidden.
        return JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(file))?.GetValueOrDefault("hidden") ?? [];
    }

    /// <summary>
    /// Without a workspace nothing counts as hidden.
    /// </summary>
    public static bool IsHidden(string? workspace, Skill skill) => !string.IsNullOrEmpty(workspace) && Hidden(workspace).Contains(skill.Identifier);

    public static void SetHidden(string workspace, Skill skill, bool hidden)
    {
        var list = Hidden(workspace);
        list.Remove(skill.Identifier);
        if (hidden) list.Add(skill.Identifier);
        Directory.CreateDirectory(Path.GetDirectoryName(AllowlistFile(workspace))!);
        // The whole file is rewritten with just the "hidden" key.
        File.WriteAllText(AllowlistFile(workspace), JsonSerializer.Serialize(new Dictionary<string, List<string>> { ["hidden"] = list }));
    }

    // Snapshots: copies of the skill folder in <root>/.snapshots/<id>/<timestamp>/, newest first, up to five.
    private static string SnapshotDir(Skill skill) => Path.Combine(Path.GetDirectoryName(skill.Path)!, ".snapshots", skill.Identifier);

    /// <summary>
    /// Folder names are yyyyMMdd-HHmmss-fff timestamps, so ordinal descending order puts the newest
    /// first.
    /// </summary>
    public static IReadOnlyList<Snapshot> GetSnapshots(Skill skill) => Directory.Exists(SnapshotDir(skill))
        ? Directory.GetDirectories(SnapshotDir(skill)).OrderDescending(StringComparer.Ordinal)
            .Select(d => new Snapshot(d, Directory.GetCreationTimeUtc(d))).ToList()
        : [];

    public static void TakeSnapshot(Skill skill)
    {
        if (!Directory.Exists(skill.Path)) return;
        // Millisecond timestamps keep two quick snapshots from sharing a folder.
        CopyDir(skill.Path, Path.Combine(SnapshotDir(skill), DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff")));
        // Runs after the copy, so the new snapshot counts toward the five kept.
        foreach (var old in GetSnapshots(skill).Skip(MaxSnapshots)) Directory.Delete(old.Path, recursive: true);
    }

    /// <summary>Restores a snapshot; the current folder is kept in &lt;root&gt;/backups/&lt;timestamp&gt;_&lt;id&gt;_reverted/.</summary>
    public static void Restore(Skill skill, Snapshot snapshot)
    {
        // Seconds resolution, e.g. 20240101-120000_myskill_reverted.
        var backup = Path.Combine(Path.GetDirectoryName(skill.Path)!, "backups", $"{DateTime.UtcNow:yyyyMMdd-HHmmss}_{skill.Identifier}_reverted");
        CopyDir(skill.Path, backup);
        // Files whose names start with .trust_db are not deleted. Subfolders stay, possibly empty.
        foreach (var file in Directory.GetFiles(skill.Path, "*", SearchOption.AllDirectories))
            if (!Path.GetFileName(file).StartsWith(".trust_db")) File.Delete(file);
        CopyDir(snapshot.Path, skill.Path);
    }

    private static void CopyDir(string from, string to)
    {
        // Copies recursively, creating subfolders and overwriting existing files. Empty subfolders
        // are not reproduced.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}
