using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Command Center page; its DataContext is the CommandCenterViewModel.</summary>
public class CommandCenterPage : CommandCenterView
{
}
