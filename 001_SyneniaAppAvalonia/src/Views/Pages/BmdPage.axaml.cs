/*
 * Code-behind for a user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class BmdPage : UserControl
{
    public BmdPage()
    {
        InitializeComponent();
    }
}
