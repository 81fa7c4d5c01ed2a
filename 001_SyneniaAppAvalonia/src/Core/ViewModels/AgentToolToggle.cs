using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>One agent tool that the user can switch on or off in the agent settings.</summary>
public partial class AgentToolToggle : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private bool _requiresApproval;
    [ObservableProperty] private bool _isEnabled;
}
