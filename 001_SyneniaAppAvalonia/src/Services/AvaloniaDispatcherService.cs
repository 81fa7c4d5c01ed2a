using Avalonia.Threading;
using Synenia.App.Core.Abstractions;

namespace Synenia.App.Avalonia.Services;

/// <summary>Runs work on Avalonia's UI thread (at once when already on it).</summary>
public class AvaloniaDispatcherService : IDispatcherService
{
    public void RunOnUI(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}
