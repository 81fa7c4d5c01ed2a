namespace Synenia.App.Core.Services.Knowledge;

/// <summary>Indexes a project's notes (chunks, embeddings, entities, relations) and reports progress.</summary>
public class IndexingService
{
    public event Action<IndexProgress>? Progress;
    public event Action<IndexStatus>? StatusChanged;

    public IndexStatus Status { get; private set; } = IndexStatus.Idle;

    public void SetStatus(IndexStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }

    public void ReportProgress(string stage, int percent) => Progress?.Invoke(new IndexProgress(stage, percent));

    public Task IndexProjectAsync(string projectPath, bool force, CancellationToken ct) => throw new NotImplementedException();
}
