using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the user profile.</summary>
public partial class ProfileSettingsViewModel : ObservableObject
{
}
