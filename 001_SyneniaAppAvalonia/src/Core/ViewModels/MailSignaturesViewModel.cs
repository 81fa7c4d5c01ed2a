using CommunityToolkit.Mvvm.ComponentModel;

namespace Synenia.App.Core.ViewModels;

/// <summary>View model of the Mail signatures page.</summary>
public partial class MailSignaturesViewModel : ObservableObject
{
}
