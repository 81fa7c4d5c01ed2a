/*
 * Gives the processes page one shared items-panel template: a vertical stack panel spacing items
 * six pixels apart.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
namespace Synenia.App.Avalonia.Views.Pages;
public partial class ProcessesPage : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Each Build call runs the lambda again, so every items control gets its own new panel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ItemsStackPanelTemplate = new FuncTemplate<Panel?>(() => new StackPanel
    {
        Spacing = 6.0
    });
}
