using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Calendar page; its DataContext is the CalendarViewModel.</summary>
public class CalendarPage : UserControl
{
}
