/*
 * Code-behind for a page whose data context is a database settings view model; SetViewModel must
 * be called first, after which the Save and Cancel clicks call its Save and Close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Synenia.App.Avalonia.ViewModels.Windows;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();

    public void SetViewModel(DatabaseSettingsViewModel vm) => DataContext = vm;

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // When the data context is unset or another type, the click does nothing.
        if (DataContext is DatabaseSettingsViewModel vm)
            vm.Save();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is DatabaseSettingsViewModel vm)
            vm.Close();
    }
}
