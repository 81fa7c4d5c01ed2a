using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the user's database connections.</summary>
public partial class DatabaseBridgeSettingsViewModel : ObservableObject
{
}
