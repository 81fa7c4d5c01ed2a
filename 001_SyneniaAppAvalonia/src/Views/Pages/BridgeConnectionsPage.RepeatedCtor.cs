/*
 * Constructs the bridge connections page control and loads its declared user interface content.
 */
using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class BridgeConnectionsPage : UserControl
{
    public BridgeConnectionsPage()
    {
        InitializeComponent();
    }
}
