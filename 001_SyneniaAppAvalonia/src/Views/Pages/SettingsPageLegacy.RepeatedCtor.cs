/*
 * Gives this settings user control a parameterless constructor that builds its layout when the
 * control is created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Interactivity;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Ui;
using Synenia.App.Core;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPageLegacy : UserControl
{
    public SettingsPageLegacy()
    {
        // Builds the control tree, so named child controls can only be used after this call.
        InitializeComponent();
    }
}
