using System.Text;
using Synenia.App.Core.Models;

namespace Synenia.App.Core.Services;

/// <summary>Splits a note into its YAML frontmatter and body, and writes them back together.</summary>
public class FrontmatterService
{
    /// <summary>Returns the frontmatter block (without the --- fences, null when there is none) and the body.</summary>
    public (string? Frontmatter, string Body) Parse(string markdown)
    {
        var text = markdown.Replace("\r\n", "\n");
        if (!text.StartsWith("---\n")) return (null, markdown);
        var end = text.IndexOf("\n---", 3, StringComparison.Ordinal);
        if (end < 0) return (null, markdown);
        var fm = text[4..end];
        var rest = text[(end + 4)..];
        var nl = rest.IndexOf('\n');
        var body = nl < 0 ? "" : rest[(nl + 1)..];
        return (fm, body);
    }

    /// <summary>Reads the top-level "key: value" lines of a frontmatter block.</summary>
    public List<FrontmatterProperty> ParseProperties(string? frontmatter)
    {
        var list = new List<FrontmatterProperty>();
        if (string.IsNullOrEmpty(frontmatter)) return list;
        foreach (var line in frontmatter.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0 || char.IsWhiteSpace(line[0])) continue;
            list.Add(new FrontmatterProperty { Key = line[..colon].Trim(), Value = line[(colon + 1)..].Trim() });
        }
        return list;
    }

    public string BuildMarkdown(IEnumerable<FrontmatterProperty> properties, string body)
    {
        var sb = new StringBuilder("---\n");
        foreach (var p in properties) sb.Append(p.Key).Append(": ").Append(p.Value).Append('\n');
        sb.Append("---\n").Append(body);
        return sb.ToString();
    }
}
