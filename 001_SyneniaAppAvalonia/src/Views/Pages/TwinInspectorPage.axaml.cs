/*
 * Backs an Avalonia user control whose constructor only builds the controls declared in its
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class TwinInspectorPage : UserControl
{
    public TwinInspectorPage()
    {
        InitializeComponent();
    }
}
