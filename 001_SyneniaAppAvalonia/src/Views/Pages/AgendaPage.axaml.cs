/*
 * Code-behind for an agenda page whose pointer-press handler passes a pressed card's tagged stream
 * item to the view model's selection command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class AgendaPage : UserControl
{
    public AgendaPage()
    {
        InitializeComponent();
    }

    private void OnStreamCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only controls whose Tag holds an AgendaStreamItem count as cards, and any other sender
        // is ignored.
        if (sender is not Control { Tag: AgendaStreamItem item })
        {
            return;
        }

        if (DataContext is not AgendaViewModel vm)
        {
            return;
        }

        vm.SelectItemCommand.Execute(item);
    }
}
