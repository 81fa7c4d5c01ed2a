using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.ViewModels;

/// <summary>Settings panel for the email search index, per mail account.</summary>
public partial class EmailRagSettingsViewModel : ObservableObject
{
    [RelayCommand]
    private Task ReindexAccount(object? account) => throw new NotImplementedException();
}
