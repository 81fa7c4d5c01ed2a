using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>View model of the Calendar page.</summary>
public partial class CalendarViewModel : ObservableObject
{
}
