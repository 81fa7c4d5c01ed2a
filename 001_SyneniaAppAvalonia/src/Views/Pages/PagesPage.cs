using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Pages page; its DataContext is the PagesPageViewModel.</summary>
public class PagesPage : UserControl
{
}
