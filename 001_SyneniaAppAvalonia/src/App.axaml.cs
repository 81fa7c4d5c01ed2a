/*
 * Starts the Avalonia application. Initialize loads the markup, then
 * OnFrameworkInitializationCompleted builds the service container and, on desktop, opens the main
 * window bound to its view model. ConfirmAsync shows a modal ok/cancel dialog over that window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Dialogs;

namespace Synenia.App.Avalonia;

/// <summary>The application: loads App.axaml, builds the service provider and opens the main window.</summary>
public partial class App : Application
{
    public IServiceProvider? Services { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Services = CompositionRoot.Build();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = Services.GetRequiredService<MainWindowViewModel>() };
        base.OnFrameworkInitializationCompleted();
    }

    public static async Task<bool> ConfirmAsync(string title, string message, string okText, string cancelText)
    {
        var owner = (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        // Without a desktop main window there is no owner for the modal dialog, so the question
        // counts as declined and returns false.
        if (owner is null) return false;
        var dialog = new ConfirmDialog();
        dialog.Configure(title, message, okText, isDestructive: false, cancelText);
        return await dialog.ShowDialog<bool>(owner);
    }
}
