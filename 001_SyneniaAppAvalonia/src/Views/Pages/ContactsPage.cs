using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Contacts page; its DataContext is the ContactsViewModel.</summary>
public class ContactsPage : UserControl
{
}
