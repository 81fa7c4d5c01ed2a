using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Computer Use page; its DataContext is the ComputerUseViewModel.</summary>
public class ComputerUsePage : UserControl
{
}
