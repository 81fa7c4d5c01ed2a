namespace Synenia.App.Core.Abstractions;

/// <summary>Runs work on the UI thread.</summary>
public interface IDispatcherService
{
    void RunOnUI(Action action);
}
