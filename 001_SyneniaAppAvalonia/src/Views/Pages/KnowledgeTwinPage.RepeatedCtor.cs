/*
 * Builds the KnowledgeTwinPage user control, filling its content from the matching Avalonia
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Synenia.App.Avalonia.ViewModels.Pages;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class KnowledgeTwinPage : UserControl
{
    public KnowledgeTwinPage()
    {
        // Named child controls from the markup exist only after this call.
        InitializeComponent();
    }
}
