/*
 * Builds, in code, the visual layout for a single routine entry: a header with the name and a
 * running badge, the skill line, three info chips, and a footer with run counts and the next run
 * time. BuildRoutineItem assembles the tree, CreateChip makes each chip, and BindResource attaches
 * theme colors. No data is read while the tree is built: text and visibility are bindings resolved
 * against the data context the tree later receives, and colors are resource lookups resolved once
 * the controls sit in a tree that holds those keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>
/// Routines page — lists all routines with their live status and run counts.
/// </summary>
public partial class RoutinesPage : UserControl
{
    /// <summary>
    /// Returns a new, detached tree on each call, so one routine entry never shares controls with
    /// another.
    /// </summary>
    private static Control BuildRoutineItem()
    {
        var root = new StackPanel { Spacing = 6, Margin = new Thickness(6) };

        // Header: routine name and a badge shown while it is running.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        // The name sits in the star column, so a long name is cut with an ellipsis instead of
        // pushing the Auto-sized badge out of view.
        var name = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 0);
        // The path goes through Task, so the data context must expose a Task object with a Name
        // for the header to show any text.
        name.Bind(TextBlock.TextProperty, new Binding("Task.Name"));
        header.Children.Add(name);

        var runningDot = new TextBlock { Text = "●", FontSize = 11 };
        BindResource(runningDot, TextBlock.ForegroundProperty, "AccentBlue");

        var runningBadge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 2, 6, 2),
            Child = runningDot
        };
        Grid.SetColumn(runningBadge, 1);
        BindResource(runningBadge, Border.BackgroundProperty, "AccentBlueSubtle");
        // The badge is shown only while IsRunning is true.
        runningBadge.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
        header.Children.Add(runningBadge);

        root.Children.Add(header);

        // Skill name.
        var skill = new TextBlock { FontSize = 11 };
        skill.Bind(TextBlock.TextProperty, new Binding("SkillDisplayName"));
        BindResource(skill, TextBlock.ForegroundProperty, "TextSecondary");
        root.Children.Add(skill);

        // Scope, run-via and trigger chips.
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The order of these three calls is the left-to-right order of the chips.
        chips.Children.Add(CreateChip("ScopeDisplay"));
        chips.Children.Add(CreateChip("RunViaDisplay"));
        chips.Children.Add(CreateChip("TriggerDisplay"));
        root.Children.Add(chips);

        // Footer: run counts and next run.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 0)
        };

        var counts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(counts, 0);

        var runIcon = new MaterialIcon { Kind = MaterialIconKind.History, Width = 12, Height = 12 };
        BindResource(runIcon, TemplatedControl.ForegroundProperty, "TextMuted");
        counts.Children.Add(runIcon);

        var totalRuns = new TextBlock { FontSize = 11 };
        totalRuns.Bind(TextBlock.TextProperty, new Binding("TotalRunCount"));
        BindResource(totalRuns, TextBlock.ForegroundProperty, "TextMuted");
        counts.Children.Add(totalRuns);

        var separator = new TextBlock { Text = "·", FontSize = 11 };
        BindResource(separator, TextBlock.ForegroundProperty, "TextMuted");
        separator.Bind(Visual.IsVisibleProperty, new Binding("FailedRunCount"));
        counts.Children.Add(separator);

        var failedRuns = new TextBlock { FontSize = 11 };
        BindResource(failedRuns, TextBlock.ForegroundProperty, "StatusDanger");
        failedRuns.Bind(Visual.IsVisibleProperty, new Binding("FailedRunCount"));
        // The count is a bound Run inside one TextBlock, so the number and its label share that
        // block's color and visibility.
        var failedCount = new Run();
        failedCount.Bind(Run.TextProperty, new Binding("FailedRunCount"));
        failedRuns.Inlines!.Add(failedCount);
        failedRuns.Inlines.Add(" ");
        failedRuns.Inlines.Add(new Run { Text = " failed" });
        counts.Children.Add(failedRuns);

        footer.Children.Add(counts);

        // The Auto column keeps the next-run text at its natural width on the right, and the
        // counts take the remaining space.
        var nextRun = new TextBlock { FontSize = 10 };
        Grid.SetColumn(nextRun, 1);
        nextRun.Bind(TextBlock.TextProperty, new Binding("NextRunDisplay"));
        BindResource(nextRun, TextBlock.ForegroundProperty, "TextMuted");
        footer.Children.Add(nextRun);

        root.Children.Add(footer);

        return root;
    }

    /// <summary>
    /// Makes a rounded chip whose text is bound to the given path on the data context. Its text and
    /// background colors come from theme resources.
    /// </summary>
    private static Border CreateChip(string bindingPath)
    {
        var text = new TextBlock { FontSize = 10 };
        text.Bind(TextBlock.TextProperty, new Binding(bindingPath));
        BindResource(text, TextBlock.ForegroundProperty, "TextSecondary");

        var chip = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 2, 6, 2),
            Child = text
        };
        BindResource(chip, Border.BackgroundProperty, "SurfaceSubtle");
        return chip;
    }

    /// <summary>
    /// Binds to a resource observable instead of doing a one-time lookup. The value resolves once
    /// the control is attached to a tree holding the key, and it updates if the resources change,
    /// such as on a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
