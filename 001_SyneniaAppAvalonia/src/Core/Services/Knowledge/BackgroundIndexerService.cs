/*
 * Runs one indexing pass of a project on the thread pool, allowing only one pass at a time. An
 * integer flag that is flipped atomically guards entry, and the shared IndexingService's status
 * moves from Running to Completed or Failed.
 */
using Serilog;

namespace Synenia.App.Core.Services.Knowledge;

/// <summary>Runs one indexing pass of a project at a time in the background.</summary>
public class BackgroundIndexerService
{
    private readonly ILogger _logger = Log.ForContext<BackgroundIndexerService>();
    private readonly IndexingService _indexing;
    private int _running;

    public BackgroundIndexerService(IndexingService indexing) => _indexing = indexing;

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public void Start(string projectPath, bool force = false)
    {
        // Atomically switches the flag from 0 to 1; a call made while a pass runs returns at once,
        // and its projectPath and force are dropped, not queued.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        _indexing.SetStatus(IndexStatus.Running);
        _ = Task.Run(async () =>
        {
            try
            {
                await _indexing.IndexProjectAsync(projectPath, force, CancellationToken.None);
                _indexing.SetStatus(IndexStatus.Completed);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Indexing failed for {Path}", projectPath);
                _indexing.SetStatus(IndexStatus.Failed);
            }
            finally
            {
                // Cleared in finally, so a failed pass also lets the next Start run.
                Volatile.Write(ref _running, 0);
            }
        });
    }
}
