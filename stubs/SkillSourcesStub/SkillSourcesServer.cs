/*
 * Serves canned answers from the data folder instead of a real repository history. The commit id
 * is a SHA-1 over the current file paths and bytes, so any change to a file gives a new id and no
 * earlier commit can be asked for.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Stubs.StubHttp;

namespace SkillSourcesStub;

/// <summary>Answers the GitHub, skillsmp.com and smithery.ai calls from the files of a data folder.</summary>
public sealed class SkillSourcesServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataDir;

    private SkillSourcesServer(int port, string dataDir)
    {
        _dataDir = dataDir;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static SkillSourcesServer Start(int port, string dataDir)
    {
        var server = new SkillSourcesServer(port, dataDir);
        Serve(server._listener, server.HandleAsync);
        return server;
    }

    public void Dispose() => _listener.Close();

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            var (status, body) = Handle(ctx.Request.Url!);
            await WriteJsonAsync(ctx, body, status);
        }
        catch (Exception e)
        {
            ctx.Response.StatusCode = 500;
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(e.Message));
            ctx.Response.Close();
        }
    }

    private static (int, JsonNode) NotFound() => (404, new JsonObject { ["message"] = "Not Found" });

    private (int, JsonNode) Handle(Uri url)
    {
        var segs = url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        if (segs is ["repos", var owner, var repo, ..])
        {
            var root = Path.Combine(_dataDir, "github", owner, repo);
            if (!Directory.Exists(root)) return NotFound();
            var files = RepoFiles(root);
            var sha = CommitSha(root, files);
            switch (segs[3..])
            {
                // The ref after commits is ignored, and every ref gets the current id. GitHub
                // resolves the named branch, tag or sha and answers with an error for an unknown
                // one.
                case ["commits", _]:
                    return (200, new JsonObject { ["sha"] = sha });
                // Only the current commit id is accepted, so a branch name gives 404, while GitHub
                // takes one there. The recursive query is ignored: every file at every depth comes
                // back as a blob, with no tree entries for folders.
                case ["git", "trees", var tree] when tree == sha:
                    return (200, new JsonObject
                    {
                        ["sha"] = sha,
                        ["truncated"] = false,
                        ["tree"] = new JsonArray(files.Select(f => (JsonNode)new JsonObject
                        {
                            ["path"] = f,
                            ["type"] = "blob",
                            ["size"] = new FileInfo(Path.Combine(root, f)).Length,
                        }).ToArray()),
                    });
                // A folder path gives 404 here, while GitHub answers it with an array of the
                // folder's entries. Any ref query is ignored.
                case ["contents", ..] when files.Contains(string.Join('/', segs[4..])):
                    var path = string.Join('/', segs[4..]);
                    var data = File.ReadAllBytes(Path.Combine(root, path));
                    return (200, new JsonObject
                    {
                        ["type"] = "file",
                        ["path"] = path,
                        ["size"] = data.Length,
                        ["encoding"] = "base64",
                        ["content"] = Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks),
                    });
            }
            return NotFound();
        }
        if (segs is ["api", "v1", "skills", "search"]) return (200, SearchSkills(query["q"] ?? ""));
        if (segs is ["servers"]) return (200, SearchServers(query["q"] ?? "", int.TryParse(query["page"], out var p) ? p : 1, int.TryParse(query["pageSize"], out var ps) ? ps : 10));
        if (segs is ["servers", ..])
        {
            var name = string.Join('/', segs[1..]);
            return Servers().FirstOrDefault(s => s["qualifiedName"]?.GetValue<string>() == name) is { } server ? (200, server) : NotFound();
        }
        return NotFound();
    }

    private static List<string> RepoFiles(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToList();

    /// <summary>The commit id of a repository's current content: SHA-1 over every path and its bytes.</summary>
    private static string CommitSha(string root, List<string> files)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var f in files)
        {
            sha.AppendData(Encoding.UTF8.GetBytes(f + "\0"));
            sha.AppendData(File.ReadAllBytes(Path.Combine(root, f)));
        }
        return Convert.ToHexStringLower(sha.GetHashAndReset());
    }

    /// <summary>skillsmp.com search: every SKILL.md of every repository whose name or description holds the query.</summary>
    private JsonNode SearchSkills(string q)
    {
        var results = new JsonArray();
        var github = Path.Combine(_dataDir, "github");
        if (Directory.Exists(github))
            foreach (var repoDir in Directory.GetDirectories(github).SelectMany(Directory.GetDirectories))
                foreach (var file in RepoFiles(repoDir).Where(f => f == "SKILL.md" || f.EndsWith("/SKILL.md")))
                {
                    var fm = Frontmatter(File.ReadAllText(Path.Combine(repoDir, file)));
                    var name = fm.GetValueOrDefault("name", "");
                    var desc = fm.GetValueOrDefault("description", "");
                    if (!name.Contains(q, StringComparison.OrdinalIgnoreCase) && !desc.Contains(q, StringComparison.OrdinalIgnoreCase)) continue;
                    results.Add(new JsonObject
                    {
                        ["name"] = name,
                        ["description"] = desc,
                        ["owner"] = Path.GetFileName(Path.GetDirectoryName(repoDir)),
                        ["repo"] = Path.GetFileName(repoDir),
                        ["path"] = file == "SKILL.md" ? null : file[..^"/SKILL.md".Length],
                    });
                }
        return new JsonObject { ["data"] = results };
    }

    private static Dictionary<string, string> Frontmatter(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var map = new Dictionary<string, string>();
        if (lines.Length == 0 || lines[0] != "---") return map;
        foreach (var line in lines.Skip(1).TakeWhile(l => l != "---"))
            if (line.IndexOf(':') is > 0 and var i) map[line[..i].Trim()] = line[(i + 1)..].Trim();
        return map;
    }

    private List<JsonNode> Servers()
    {
        var dir = Path.Combine(_dataDir, "mcp");
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.json").Order().Select(f => JsonNode.Parse(File.ReadAllText(f))!).ToList()
            : [];
    }

    /// <summary>smithery.ai registry search, paged.</summary>
    private JsonNode SearchServers(string q, int page, int pageSize)
    {
        var hits = Servers().Where(s => string.IsNullOrEmpty(q)
            || (s["qualifiedName"]?.GetValue<string>() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
            || (s["displayName"]?.GetValue<string>() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
            || (s["description"]?.GetValue<string>() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        pageSize = Math.Max(1, pageSize);
        return new JsonObject
        {
            ["servers"] = new JsonArray(hits.Skip((page - 1) * pageSize).Take(pageSize).Select(s => (JsonNode)new JsonObject
            {
                ["qualifiedName"] = s["qualifiedName"]?.DeepClone(),
                ["displayName"] = s["displayName"]?.DeepClone(),
                ["description"] = s["description"]?.DeepClone(),
            }).ToArray()),
            ["pagination"] = new JsonObject
            {
                ["currentPage"] = page,
                ["pageSize"] = pageSize,
                ["totalPages"] = (hits.Count + pageSize - 1) / pageSize,
                ["totalCount"] = hits.Count,
            },
        };
    }
}
