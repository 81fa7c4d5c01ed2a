/*
 * Data shapes for the twin inspector: live index counts, a stored snapshot of those counts with
 * tallies per label and per predicate, and a diff built from two snapshots. The diff formats each
 * count change as a signed string. It lists only the labels and predicates whose tallies changed,
 * largest change first.
 */
using System.Text.Json.Serialization;

namespace Synenia.App.Core.ViewModels;

/// <summary>Live counts of the workspace index.</summary>
public sealed record TwinLiveStats(int FileCount, int ChunkCount, int EmbeddingCount, int EntityCount,
    int EntityDistinctCount, int RelationCount, int LabelDistinctCount, int PredicateDistinctCount);

/// <summary>A stored snapshot of the index counts, kept in .synenia/twin-snapshots.json.</summary>
public sealed class TwinSnapshotRow
{
    public DateTime CapturedAt { get; set; }
    public int FileCount { get; set; }
    public int EmbeddingCount { get; set; }
    public int EntityCount { get; set; }
    public int EntityDistinctCount { get; set; }
    public int RelationCount { get; set; }
    public Dictionary<string, int> EntityLabels { get; set; } = new();
    public Dictionary<string, int> RelationPredicates { get; set; } = new();

    /// <summary>
    /// Ignored by JSON, so only the timestamp is stored; shown in local time.
    /// </summary>
    [JsonIgnore] public string Display => CapturedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}

/// <summary>An outside source synchronised into the workspace.</summary>
public sealed record TwinSyncSourceRow(string Name, string Detail);

/// <summary>One changed count between two snapshots.</summary>
public sealed record TwinDeltaRow(string Key, int Before, int After, string Delta);

/// <summary>The differences between two snapshots.</summary>
public sealed class TwinSnapshotDiff
{
    public TwinSnapshotDiff(TwinSnapshotRow before, TwinSnapshotRow after)
    {
        BeforeDisplay = before.Display;
        AfterDisplay = after.Display;
        // Every delta is after minus before.
        FileDelta = Signed(after.FileCount - before.FileCount);
        EntityDelta = Signed(after.EntityCount - before.EntityCount);
        EntityDistinctDelta = Signed(after.EntityDistinctCount - before.EntityDistinctCount);
        RelationDelta = Signed(after.RelationCount - before.RelationCount);
        EmbeddingDelta = Signed(after.EmbeddingCount - before.EmbeddingCount);
        EntityLabelDeltas = Changes(before.EntityLabels, after.EntityLabels);
        RelationPredicateDeltas = Changes(before.RelationPredicates, after.RelationPredicates);
    }

    public string BeforeDisplay { get; }
    public string AfterDisplay { get; }
    public string FileDelta { get; }
    public string EntityDelta { get; }
    public string EntityDistinctDelta { get; }
    public string RelationDelta { get; }
    public string EmbeddingDelta { get; }
    public List<TwinDeltaRow> EntityLabelDeltas { get; }
    public List<TwinDeltaRow> RelationPredicateDeltas { get; }

    /// <summary>
    /// Example: 3 gives "+3", -2 gives "-2" and 0 gives "0".
    /// </summary>
    private static string Signed(int v) => v.ToString("+#;-#;0");

    /// <summary>
    /// Takes keys from either side; a missing key counts as 0, and unchanged keys are dropped.
    /// Example: before {Person: 3} and after {Person: 5, Place: 1} give Person 3 to 5 "+2", then
    /// Place 0 to 1 "+1".
    /// </summary>
    private static List<TwinDeltaRow> Changes(Dictionary<string, int> before, Dictionary<string, int> after) =>
        before.Keys.Union(after.Keys)
            .Select(k => (Key: k, B: before.GetValueOrDefault(k), A: after.GetValueOrDefault(k)))
            .Where(t => t.A != t.B)
            .OrderByDescending(t => Math.Abs(t.A - t.B))
            .Select(t => new TwinDeltaRow(t.Key, t.B, t.A, Signed(t.A - t.B)))
            .ToList();
}
