using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views;

/// <summary>The Command Center chat surface hosted in the main window's CommandCenterTab.</summary>
public class CommandCenterView : UserControl
{
    public void NavigateToTask(string taskId, string runId) => throw new NotImplementedException();
}
