using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the LLM providers.</summary>
public partial class LlmSettingsViewModel : ObservableObject
{
}
