using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>Status tile of the RAG index.</summary>
public partial class RagStatusViewModel : ObservableObject
{
}
