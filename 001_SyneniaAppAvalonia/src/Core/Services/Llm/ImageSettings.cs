using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.Services.Llm;

/// <summary>Settings panel for image generation.</summary>
public partial class ImageSettings : ObservableObject
{
}
