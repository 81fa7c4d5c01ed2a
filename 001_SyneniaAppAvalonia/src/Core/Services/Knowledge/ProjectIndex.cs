using System.Text.Json;

namespace Synenia.App.Core.Services.Knowledge;

/// <summary>
/// The index of one project, kept in .synenia/index.json: per note its wiki links, tags, chunks with their
/// embeddings, entity mentions and typed relations. The graph, the twin inspector and the knowledge twin read it.
/// </summary>
public sealed class ProjectIndex
{
    public List<IndexedFile> Files { get; set; } = new();

    public static string FileFor(string projectPath) => Path.Combine(projectPath, ".synenia", "index.json");

    public static ProjectIndex Load(string projectPath)
    {
        var file = FileFor(projectPath);
        return File.Exists(file) ? JsonSerializer.Deserialize<ProjectIndex>(File.ReadAllText(file)) ?? new() : new();
    }

    public void Save(string projectPath)
    {
        var file = FileFor(projectPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(this));
    }

    public IEnumerable<IndexedChunk> Chunks => Files.SelectMany(f => f.Chunks);
    public IEnumerable<IndexedEntity> Entities => Files.SelectMany(f => f.Entities);
    public IEnumerable<IndexedRelation> Relations => Files.SelectMany(f => f.Relations);
}

/// <summary>One indexed note; Id is its project-relative path without extension.</summary>
public sealed class IndexedFile
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public DateTime Modified { get; set; }
    public List<string> Links { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public List<IndexedChunk> Chunks { get; set; } = new();
    public List<IndexedEntity> Entities { get; set; } = new();
    public List<IndexedRelation> Relations { get; set; } = new();
}

/// <summary>A section of a note (split at headings) with its embedding vector.</summary>
public sealed class IndexedChunk
{
    public string Heading { get; set; } = "";
    public string Text { get; set; } = "";
    public float[] Embedding { get; set; } = Array.Empty<float>();
}

/// <summary>A named entity mentioned in a note, with its label (Name, Tag, Note).</summary>
public sealed record IndexedEntity(string Name, string Label);

/// <summary>A typed relation written as an inline field "predicate:: object" in a note.</summary>
public sealed record IndexedRelation(string Subject, string Predicate, string Object);
