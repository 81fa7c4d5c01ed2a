/*
 * User control whose constructor just loads its layout from paired markup.
 */
using Avalonia.Controls;
using Synenia.App.Avalonia.Services;
using Synenia.App.Avalonia.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ScheduledChatsPage : UserControl
{
    public ScheduledChatsPage()
    {
        // Builds the child controls from markup, so none exist before this call.
        InitializeComponent();
    }
}
