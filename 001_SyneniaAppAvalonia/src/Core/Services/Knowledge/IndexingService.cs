using System.Text.RegularExpressions;

namespace Synenia.App.Core.Services.Knowledge;

/// <summary>Indexes a project's notes (chunks, embeddings, entities, relations) and reports progress.</summary>
public partial class IndexingService
{
    /// <summary>Size of the hashed bag-of-words vectors that serve as the local embeddings.</summary>
    public const int EmbeddingSize = 256;

    private readonly WikiLinkService _links;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public IndexingService(WikiLinkService links) => _links = links;

    public event Action<IndexProgress>? Progress;
    public event Action<IndexStatus>? StatusChanged;

    public IndexStatus Status { get; private set; } = IndexStatus.Idle;

    public void SetStatus(IndexStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }

    public void ReportProgress(string stage, int percent) => Progress?.Invoke(new IndexProgress(stage, percent));

    /// <summary>The stored index of a project (empty before its first run).</summary>
    public ProjectIndex Load(string projectPath) => ProjectIndex.Load(projectPath);

    /// <summary>Indexes every note of the project; without force, notes unchanged since the last run keep their entries.</summary>
    public async Task IndexProjectAsync(string projectPath, bool force, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var previous = force ? new Dictionary<string, IndexedFile>() : ProjectIndex.Load(projectPath).Files.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
            var files = _links.NoteFiles(projectPath);
            var index = new ProjectIndex();
            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var id = WikiLinkService.NoteId(projectPath, files[i]);
                var modified = File.GetLastWriteTimeUtc(files[i]);
                index.Files.Add(previous.TryGetValue(id, out var old) && old.Modified == modified
                    ? old
                    : IndexFile(id, Path.GetRelativePath(projectPath, files[i]), modified, await File.ReadAllTextAsync(files[i], ct)));
                ReportProgress(Path.GetFileName(files[i]), (i + 1) * 100 / files.Count);
            }
            index.Save(projectPath);
        }
        finally
        {
            _gate.Release();
        }
    }

    [GeneratedRegex(@"(?<=^|\s)#([\p{L}][\p{L}\d_/-]*)", RegexOptions.Multiline)]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"^\s*[-*]?\s*([A-Za-z_][\w-]*)::\s*(.+?)\s*$", RegexOptions.Multiline)]
    private static partial Regex RelationRegex();

    [GeneratedRegex(@"\b\p{Lu}[\p{L}\d'-]+(?:[ ]+\p{Lu}[\p{L}\d'-]+)*")]
    private static partial Regex NameRegex();

    [GeneratedRegex(@"[\p{L}\d]{4,}")]
    private static partial Regex WordRegex();

    private static IndexedFile IndexFile(string id, string relativePath, DateTime modified, string text)
    {
        var file = new IndexedFile { Id = id, Path = relativePath.Replace('\\', '/'), Modified = modified, Links = WikiLinkService.ExtractLinks(text) };
        file.Tags = TagRegex().Matches(text).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (Match m in RelationRegex().Matches(text))
            file.Relations.Add(new IndexedRelation(Path.GetFileName(id), m.Groups[1].Value, m.Groups[2].Value.Replace("[[", "").Replace("]]", "").Trim()));

        var heading = "";
        var body = new List<string>();
        void Flush()
        {
            var chunk = string.Join('\n', body).Trim();
            if (chunk.Length > 0) file.Chunks.Add(new IndexedChunk { Heading = heading, Text = chunk, Embedding = Embed(heading + "\n" + chunk) });
            body.Clear();
        }
        foreach (var line in text.Split('\n'))
        {
            if (Regex.IsMatch(line, @"^#{1,6}\s"))
            {
                Flush();
                heading = line.TrimStart('#').Trim();
            }
            else body.Add(line.TrimEnd('\r'));
        }
        Flush();

        // Capitalised words and phrases are named entities; a single word right at the start of a sentence or of a
        // [[link]] is not. The brackets stay, so a phrase does not run into a link ("See [[Alpha]]" is no "See Alpha").
        foreach (Match m in NameRegex().Matches(text))
        {
            var i = m.Index - 1;
            while (i >= 0 && text[i] == ' ') i--;
            if (!m.Value.Contains(' ') && (i < 0 || ".!?:\n#*->|[(\"".Contains(text[i]))) continue;
            file.Entities.Add(new IndexedEntity(m.Value, "Name"));
        }
        file.Entities.AddRange(file.Links.Select(l => new IndexedEntity(l, "Note")));
        file.Entities.AddRange(file.Tags.Select(t => new IndexedEntity(t, "Tag")));
        return file;
    }

    /// <summary>A local embedding: the words of the text hashed into a fixed-size, unit-length count vector.</summary>
    public static float[] Embed(string text)
    {
        var v = new float[EmbeddingSize];
        foreach (Match m in WordRegex().Matches(text.ToLowerInvariant()))
        {
            var h = 0u;
            foreach (var c in m.Value) h = h * 31 + c;
            v[h % EmbeddingSize]++;
        }
        var len = MathF.Sqrt(v.Sum(x => x * x));
        if (len > 0) for (var i = 0; i < v.Length; i++) v[i] /= len;
        return v;
    }

    public static double Cosine(float[] a, float[] b)
    {
        if (a.Length != b.Length || a.Length == 0) return 0;
        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        return na == 0 || nb == 0 ? 0 : dot / Math.Sqrt(na * nb);
    }
}
