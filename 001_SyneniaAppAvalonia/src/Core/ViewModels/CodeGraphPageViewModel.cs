using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>View model of the Code graph page.</summary>
public partial class CodeGraphPageViewModel : ObservableObject
{
}
