/*
 * Avalonia page control whose content is defined in its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class BridgeConnectionsPage : UserControl
{
    public BridgeConnectionsPage()
    {
        // Builds the child controls declared in the markup.
        InitializeComponent();
    }
}
