/*
 * Builds, in code, the card that shows one scheduled skill task. The card's text, icon visibility
 * and error row bind to paths on the card's own DataContext, which is the task item. Its three
 * buttons reach past that item to the DataContext of the enclosing UserControl and run commands on
 * its SkillScheduler, passing the item as the parameter. Colors and localized labels go through
 * BindResource, which follows resource keys as observables. Apart from the shared error brush, the
 * static helpers keep no state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Material.Icons;
using Material.Icons.Avalonia;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.TextMate;
using TextMateSharp.Grammars;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Markdig;
using HtmlAgilityPack;
using Serilog;
using Avalonia.Controls.Documents;
using System;

namespace Synenia.App.Avalonia.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Immutable, so this one static instance is shared by every card's delete icon, error icon and
    /// error text.
    /// </summary>
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(Color.Parse("#DC2626"));

    // Card shown for each scheduled skill task.
    private static Control BuildScheduledTaskCard()
    {
        // The bottom margin of 8 separates cards stacked in a list. The look comes from the
        // SyneniaCard style class.
        var card = new Border { Margin = new Thickness(0, 0, 0, 8) };
        card.Classes.Add("SyneniaCard");

        // Column 0 is star-sized, so the text takes the leftover width, while column 1 sizes to
        // the buttons. The rows hold the title, the schedule line and the error line, in that
        // order.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };
        card.Child = grid;

        // Title and skill name
        var titlePanel = new StackPanel { Spacing = 2 };
        Grid.SetRow(titlePanel, 0);
        Grid.SetColumn(titlePanel, 0);
        grid.Children.Add(titlePanel);

        var nameText = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
        nameText.Bind(TextBlock.TextProperty, new Binding("Task.Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimary");
        titlePanel.Children.Add(nameText);

        var skillText = new TextBlock { FontSize = 11 };
        skillText.Bind(TextBlock.TextProperty, new Binding("SkillDisplayName"));
        BindResource(skillText, TextBlock.ForegroundProperty, "TextSecondary");
        titlePanel.Children.Add(skillText);

        // Action buttons
        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(actionsPanel, 0);
        Grid.SetColumn(actionsPanel, 1);
        // Spanning all three rows with centered alignment keeps the buttons vertically centered
        // against the whole card, whether or not the error row is visible.
        Grid.SetRowSpan(actionsPanel, 3);
        grid.Children.Add(actionsPanel);

        var runNowButton = CreateIconButton("RunNowCommand");
        BindResource(runNowButton, ToolTip.TipProperty, "Scheduler_RunNow");
        runNowButton.Content = new MaterialIcon { Kind = MaterialIconKind.Play, Width = 14, Height = 14 };
        actionsPanel.Children.Add(runNowButton);

        var toggleButton = CreateIconButton("ToggleEnabledCommand");
        // Both icons sit in the same Panel cell. Pause shows while Task.Enabled is true, and
        // resume shows while it is false, because the "!" prefix negates the binding.
        var toggleIcons = new Panel();
        var pauseIcon = new MaterialIcon { Kind = MaterialIconKind.Pause, Width = 14, Height = 14 };
        pauseIcon.Bind(Visual.IsVisibleProperty, new Binding("Task.Enabled"));
        toggleIcons.Children.Add(pauseIcon);
        var resumeIcon = new MaterialIcon { Kind = MaterialIconKind.PlayCircleOutline, Width = 14, Height = 14 };
        BindResource(resumeIcon, MaterialIcon.ForegroundProperty, "TextMuted");
        resumeIcon.Bind(Visual.IsVisibleProperty, new Binding("!Task.Enabled"));
        toggleIcons.Children.Add(resumeIcon);
        toggleButton.Content = toggleIcons;
        actionsPanel.Children.Add(toggleButton);

        var deleteButton = CreateIconButton("DeleteCommand");
        BindResource(deleteButton, ToolTip.TipProperty, "Scheduler_Delete");
        deleteButton.Content = new MaterialIcon
        {
            Kind = MaterialIconKind.DeleteOutline,
            Width = 14,
            Height = 14,
            Foreground = ErrorBrush
        };
        actionsPanel.Children.Add(deleteButton);

        // Schedule, next and last run
        var schedulePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(schedulePanel, 1);
        Grid.SetColumn(schedulePanel, 0);
        grid.Children.Add(schedulePanel);

        var scheduleInfo = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var clockIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.ClockOutline,
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(clockIcon, MaterialIcon.ForegroundProperty, "TextMuted");
        scheduleInfo.Children.Add(clockIcon);
        var scheduleText = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        scheduleText.Bind(TextBlock.TextProperty, new Binding("ScheduleDisplay"));
        BindResource(scheduleText, TextBlock.ForegroundProperty, "TextSecondary");
        scheduleInfo.Children.Add(scheduleText);
        schedulePanel.Children.Add(scheduleInfo);

        schedulePanel.Children.Add(CreateLabeledRunText("Scheduler_Next", "NextRunDisplay"));

        var lastRunText = CreateLabeledRunText("Scheduler_Last", "LastRunDisplay");
        // The last-run entry hides when LastRunDisplay is null or an empty string. The next-run
        // entry added above has no such binding and stays visible.
        lastRunText.Bind(Visual.IsVisibleProperty,
            new Binding("LastRunDisplay") { Converter = StringConverters.IsNotNullOrEmpty });
        schedulePanel.Children.Add(lastRunText);

        // Last error
        var errorPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 6, 0, 0)
        };
        Grid.SetRow(errorPanel, 2);
        Grid.SetColumn(errorPanel, 0);
        // The row height is Auto, so a hidden error panel takes no vertical space.
        errorPanel.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        grid.Children.Add(errorPanel);

        errorPanel.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.AlertCircleOutline,
            Width = 12,
            Height = 12,
            Foreground = ErrorBrush,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Wrapping keeps a long message inside the star-sized column 0 by growing the row
        // downward.
        var errorText = new TextBlock
        {
            FontSize = 11,
            Foreground = ErrorBrush,
            TextWrapping = TextWrapping.Wrap
        };
        errorText.Bind(TextBlock.TextProperty, new Binding("Task.LastError"));
        errorPanel.Children.Add(errorText);

        return card;
    }

    /// <summary>
    /// Creates a 28x28 icon button whose command is named by schedulerCommand on the scheduler view
    /// model, with the card's item as the parameter.
    /// </summary>
    private static Button CreateIconButton(string schedulerCommand)
    {
        var button = new Button { Width = 28, Height = 28 };
        button.Classes.Add("SyneniaIcon");
        // The path is resolved from the DataContext of the nearest ancestor UserControl, not from
        // the task item. For example, "RunNowCommand" becomes
        // DataContext.SkillScheduler.RunNowCommand on that control.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SkillScheduler." + schedulerCommand)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A Binding with no path yields the card's DataContext itself, so the command receives the
        // task item it acts on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Returns one TextBlock made of inline runs: a label taken from the resource labelKey,
    /// separator runs, then a value bound to valuePath. For example, ("Scheduler_Next",
    /// "NextRunDisplay") gives the localized next-run label followed by the next-run text. The
    /// caller may add bindings of its own, as the last-run entry does for visibility.
    /// </summary>
    private static TextBlock CreateLabeledRunText(string labelKey, string valuePath)
    {
        var text = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        BindResource(text, TextBlock.ForegroundProperty, "TextMuted");

        var label = new Run();
        BindResource(label, Run.TextProperty, labelKey);
        text.Inlines!.Add(label);
        text.Inlines.Add(" ");
        text.Inlines.Add(new Run(": "));
        text.Inlines.Add(" ");
        var value = new Run();
        value.Bind(Run.TextProperty, new Binding(valuePath));
        text.Inlines.Add(value);

        return text;
    }

    /// <summary>
    /// Binds to the resource observable for key, looked up from target, so the property updates
    /// whenever the resolved value changes. This covers, for example, resources that change or
    /// become reachable once the card is attached to a tree, rather than taking a single value when
    /// the card is built.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
