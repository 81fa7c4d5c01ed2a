using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Synenia.App.Core.Services;

/// <summary>Resolves [[WikiLinks]] between the project's notes and caches them for the graph.</summary>
public partial class WikiLinkService
{
    public static readonly string[] NoteExtensions = { ".md", ".markdown", ".txt" };
    private readonly ConfigurationService _config;
    private readonly ConcurrentDictionary<string, (DateTime Modified, List<string> Links)> _cache = new(StringComparer.Ordinal);

    public WikiLinkService(ConfigurationService config) => _config = config;

    [GeneratedRegex(@"\[\[([^\]\|#]+)(?:#[^\]\|]*)?(?:\|[^\]]*)?\]\]")]
    private static partial Regex LinkRegex();

    public void InvalidateCache() => _cache.Clear();

    /// <summary>The [[link]] targets of a text, without heading anchors and aliases.</summary>
    public static List<string> ExtractLinks(string text) =>
        LinkRegex().Matches(text).Select(m => m.Groups[1].Value.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Note id of a file: its project-relative path without extension, with '/' separators.</summary>
    public static string NoteId(string projectPath, string file) =>
        Path.ChangeExtension(Path.GetRelativePath(projectPath, file), null).Replace('\\', '/');

    /// <summary>The project's note files, leaving out hidden folders and the folders ignored in the knowledge settings.</summary>
    public List<string> NoteFiles(string projectPath)
    {
        var ignored = _config.GetList("Knowledge:IgnoredDirs");
        var result = new List<string>();
        if (!Directory.Exists(projectPath)) return result;
        var pending = new Stack<string>();
        pending.Push(projectPath);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                var name = Path.GetFileName(sub);
                if (!name.StartsWith('.') && !ignored.Contains(name, StringComparer.OrdinalIgnoreCase)) pending.Push(sub);
            }
            result.AddRange(Directory.EnumerateFiles(dir).Where(f => NoteExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)));
        }
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>Link targets per note id; a file is read again only when it changed since it was cached.</summary>
    public Dictionary<string, List<string>> GetLinks(string projectPath)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in NoteFiles(projectPath))
        {
            var modified = File.GetLastWriteTimeUtc(file);
            if (!_cache.TryGetValue(file, out var entry) || entry.Modified != modified)
                _cache[file] = entry = (modified, ExtractLinks(File.ReadAllText(file)));
            result[NoteId(projectPath, file)] = entry.Links;
        }
        return result;
    }

    /// <summary>Resolves a link target to a note id: by id, then by note name.</summary>
    public static string? Resolve(string target, IReadOnlyCollection<string> noteIds)
    {
        var t = target.Replace('\\', '/');
        if (t.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) t = t[..^3];
        return noteIds.FirstOrDefault(id => string.Equals(id, t, StringComparison.OrdinalIgnoreCase))
               ?? noteIds.FirstOrDefault(id => string.Equals(Path.GetFileName(id), Path.GetFileName(t), StringComparison.OrdinalIgnoreCase));
    }
}
