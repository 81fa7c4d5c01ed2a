using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel that connects other agents to this app.</summary>
public partial class AgentBridgeViewModel : ObservableObject
{
}
