/*
 * Avalonia user control whose constructor only builds its markup-defined UI.
 */
using Avalonia.Controls;
using Synenia.App.Avalonia.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProcessesPage : UserControl
{
    public ProcessesPage()
    {
        InitializeComponent();
    }
}
