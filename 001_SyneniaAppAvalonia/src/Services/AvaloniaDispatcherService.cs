using Avalonia.Threading;
using Synenia.App.Core.Abstractions;

namespace Synenia.App.Avalonia.Services;

/// <summary>
/// Runs work on Avalonia's UI thread (at once when already on it). The dispatcher is taken when the
/// service is built, so a timer or worker thread never reads the global one itself.
/// </summary>
public class AvaloniaDispatcherService : IDispatcherService
{
    private readonly Dispatcher _ui = Dispatcher.UIThread;

    public void RunOnUI(Action action)
    {
        if (_ui.CheckAccess()) action();
        else _ui.Post(action);
    }
}
