/*
 * Code-behind for an Avalonia user control whose constructor loads its XAML layout.
 */
using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class KnowledgeTwinPage : UserControl
{
    public KnowledgeTwinPage()
    {
        InitializeComponent();
    }
}
