using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Code graph page; its DataContext is the CodeGraphPageViewModel.</summary>
public class CodeGraphPage : UserControl
{
}
