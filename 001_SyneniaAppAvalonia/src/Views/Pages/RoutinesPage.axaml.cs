/*
 * Code-behind for the routines page. The start button gets the routine engine from the app's
 * services, reads the selected IDE from the dropdown, asks the user to confirm, and then starts a
 * fixed routine for that IDE. A tunnel-phase pointer handler passes left-button releases to the
 * view model, and the status banner is cleared whenever a view model is attached. A nested builder
 * creates a run-history row in code, and its bindings resolve against each row's data context.
 */
using System;
using Synenia.Engine.Routines;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Synenia.App.Core.ViewModels;
using InlineRun = Avalonia.Controls.Documents.Run;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class RoutinesPage : UserControl
{
    public RoutinesPage()
    {
        InitializeComponent();
        // Tunnel routing lets the page see a release before child controls can mark it handled, so
        // the view model is still notified when a child consumes the event.
        this.AddHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);
    }

    private async void OnStartClicked(object? sender, RoutedEventArgs e)
    {
        var engine = (Application.Current as App)?.Services?.GetService(typeof(IRoutineEngine)) as IRoutineEngine;
        // A missing engine, an empty selection and a declined confirmation each end the handler
        // silently, with no message to the user.
        if (engine is null)
        {
            return;
        }

        var dropdown = this.FindControl<ComboBox>("SelectIdeDropdown");
        // SelectedItem must be a DetectedIde. Any other item, or no selection, gives null here,
        // and nothing starts.
        var ide = (dropdown?.SelectedItem as Synenia.Engine.Ide.DetectedIde)?.IdeType;
        if (ide is null)
        {
            return;
        }

        var confirmed = await App.ConfirmAsync(
            "Start deploy",
            "This will open the selected IDE (per account). It is your responsibility to deploy responsibly and keep up with the development of the software you are deploying.",
            "Start",
            "Cancel");
        if (!confirmed)
        {
            return;
        }

        // The routine id is fixed, so the only input taken from the UI is the IDE.
        var routineId = "standard-coding-task-deploy";
        await engine.StartRunAsync(new RoutineStartRequest(routineId, ide.Value));
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // A release whose source is a Button is left to that button's own click handling.
        if (e.Source is Button) return;
        if (DataContext is RoutinesViewModel vm)
            vm.HandlePointerReleased();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The banner starts empty when the page gets its view model.
        if (DataContext is RoutinesViewModel vm)
            vm.StatusBanner = "";
    }

    private class XamlPageBuilder
    {
        public static object BuildRunHistoryRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            var statusBrush = new SolidColorBrush();
            // The Converter comes from the RunStatusToColor resource, resolved through the given
            // service provider. If that resource is not an IValueConverter, the `as` cast leaves
            // Converter null.
            statusBrush.Bind(SolidColorBrush.ColorProperty, new Binding("Run.Status")
            {
                Converter = new StaticResourceExtension("RunStatusToColor").ProvideValue(serviceProvider) as IValueConverter
            });

            // An 8×8 border with a corner radius of 4 draws as a filled circle.
            var statusDot = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Background = statusBrush
            };
            Grid.SetColumn(statusDot, 0);
            grid.Children.Add(statusDot);

            var details = new StackPanel { Spacing = 2 };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var startedText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            startedText.Bind(TextBlock.TextProperty, new Binding("StartedAtDisplay"));
            details.Children.Add(startedText);

            var summaryText = new TextBlock { FontSize = 10 };
            // A resource observable updates the foreground whenever TextMuted changes, for example
            // on a theme switch.
            summaryText.Bind(TextBlock.ForegroundProperty, summaryText.GetResourceObservable("TextMuted"));
            var inlines = summaryText.Inlines!;
            // The summary joins three bound runs. Between each pair it adds a space, a run holding
            // " · " and another space.
            inlines.Add(CreateBoundRun("StatusDisplay"));
            inlines.Add(" ");
            inlines.Add(new InlineRun { Text = " · " });
            inlines.Add(" ");
            inlines.Add(CreateBoundRun("Run.Trigger"));
            inlines.Add(" ");
            inlines.Add(new InlineRun { Text = " · " });
            inlines.Add(" ");
            inlines.Add(CreateBoundRun("Run.RunVia"));
            details.Children.Add(summaryText);

            var durationText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            durationText.Bind(TextBlock.TextProperty, new Binding("DurationDisplay"));
            durationText.Bind(TextBlock.ForegroundProperty, durationText.GetResourceObservable("TextMuted"));
            Grid.SetColumn(durationText, 2);
            grid.Children.Add(durationText);

            return grid;
        }

        /// <summary>
        /// The returned Run's Text follows the given binding path on the data context it inherits.
        /// </summary>
        private static InlineRun CreateBoundRun(string path)
        {
            var run = new InlineRun();
            run.Bind(InlineRun.TextProperty, new Binding(path));
            return run;
        }
    }
}
