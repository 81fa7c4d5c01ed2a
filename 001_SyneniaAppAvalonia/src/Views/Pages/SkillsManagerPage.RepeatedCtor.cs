/*
 * Builds the page and keeps Window set to its hosting window only while the page sits in a visual
 * tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SkillsManagerPage : UserControl
{
    public SkillsManagerPage()
    {
        InitializeComponent();
        // Window stays null when the top level is not a Window.
        AttachedToVisualTree += (_, _) => Window = TopLevel.GetTopLevel(this) as Window;
        DetachedFromVisualTree += (_, _) => Window = null;
    }
}
