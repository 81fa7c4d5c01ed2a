/*
 * Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class NetworkDrivesPage : UserControl
{
    public NetworkDrivesPage()
    {
        InitializeComponent();
    }
}
