using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>View model of the Contacts page.</summary>
public partial class ContactsViewModel : ObservableObject
{
}
