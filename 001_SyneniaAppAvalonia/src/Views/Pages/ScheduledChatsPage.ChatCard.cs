/*
 * Builds, in code, the card that shows one scheduled chat inside a list. The card is a two-column
 * grid. The left column holds the name, the badges, the description, the prompt and a row of meta
 * details. The right column holds the icon action buttons. Every text binds to a property of the
 * item the card is given as its DataContext. Each button reaches its command through the enclosing
 * ItemsControl's DataContext and passes the item along as the parameter. The small helpers below
 * build the badges, meta icons and buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ScheduledChatsPage : UserControl
{
    /// <summary>
    /// Creates one card with no data in it. Its bindings resolve only when a DataContext is set, so
    /// the same builder can serve every item in the list.
    /// </summary>
    private static Control BuildScheduledChatCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(20)
        };
        card.Classes.Add("SyneniaCard");

        // The star column takes the width that is left over and the Auto column fits the buttons,
        // so long texts get trimmed rather than pushing the actions aside.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        card.Child = grid;

        var details = new StackPanel { Spacing = 6 };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        details.Children.Add(header);

        var nameText = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimary");
        header.Children.Add(nameText);

        // Two badges share one helper: Status is shown in semibold on accent colours and Frequency
        // in regular weight on subtle colours.
        header.Children.Add(CreateBadge("Status", "AccentBlueSubtle", "AccentBlue", true));
        header.Children.Add(CreateBadge("Frequency", "SurfaceSubtle", "TextSecondary", false));

        var descriptionText = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(descriptionText, TextBlock.ForegroundProperty, "TextSecondary");
        // A null or empty Description hides the line, so the StackPanel reserves no blank row and
        // no spacing for it.
        descriptionText.Bind(Visual.IsVisibleProperty, new Binding("Description") { Converter = StringConverters.IsNotNullOrEmpty });
        details.Children.Add(descriptionText);

        var promptText = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            Opacity = 0.8
        };
        promptText.Bind(TextBlock.TextProperty, new Binding("Prompt"));
        BindResource(promptText, TextBlock.ForegroundProperty, "TextMuted");
        details.Children.Add(promptText);

        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Margin = new Thickness(0, 4, 0, 0)
        };
        details.Children.Add(meta);

        var scheduleItem = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        scheduleItem.Children.Add(CreateMetaIcon(MaterialIconKind.ClockOutline));
        var scheduleText = new TextBlock { FontSize = 12 };
        scheduleText.Bind(TextBlock.TextProperty, new Binding("ScheduleTime"));
        BindResource(scheduleText, TextBlock.ForegroundProperty, "TextMuted");
        scheduleItem.Children.Add(scheduleText);
        meta.Children.Add(scheduleItem);

        var runCountItem = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        runCountItem.Children.Add(CreateMetaIcon(MaterialIconKind.Counter));
        var runCountText = new TextBlock { FontSize = 12 };
        BindResource(runCountText, TextBlock.ForegroundProperty, "TextMuted");
        // A MultiBinding with a single child is used here to apply a StringFormat to the text; a
        // RunCount of 3 becomes "3 runs".
        runCountText.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} runs",
            Bindings = { new Binding("RunCount") }
        });
        runCountItem.Children.Add(runCountText);
        meta.Children.Add(runCountItem);

        var nextRunItem = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The whole next-run group is hidden while NextRunAt is null. Otherwise the value is shown
        // as day.month.year with 24-hour time.
        nextRunItem.Bind(Visual.IsVisibleProperty, new Binding("NextRunAt") { Converter = ObjectConverters.IsNotNull });
        nextRunItem.Children.Add(CreateMetaIcon(MaterialIconKind.CalendarClock));
        var nextRunText = new TextBlock { FontSize = 12 };
        nextRunText.Bind(TextBlock.TextProperty, new Binding("NextRunAt") { StringFormat = "{0:dd.MM.yyyy HH:mm}" });
        BindResource(nextRunText, TextBlock.ForegroundProperty, "TextMuted");
        nextRunItem.Children.Add(nextRunText);
        meta.Children.Add(nextRunItem);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        actions.Children.Add(CreateActionButton("Scheduled_RunNow", "ExecuteNowCommand", MaterialIconKind.Play));

        var pauseButton = CreateActionButton("Scheduled_Pause", "PauseScheduledChatCommand", MaterialIconKind.Pause);
        // The pause button is shown only while Status holds a non-empty string.
        pauseButton.Bind(Visual.IsVisibleProperty, new Binding("Status") { Converter = StringConverters.IsNotNullOrEmpty });
        actions.Children.Add(pauseButton);

        actions.Children.Add(CreateActionButton("Scheduled_History", "ShowExecutionHistoryCommand", MaterialIconKind.History));
        actions.Children.Add(CreateActionButton("Common_Edit", "OpenEditDialogCommand", MaterialIconKind.Pencil));

        var deleteButton = CreateActionButton("Common_Delete", "DeleteScheduledChatCommand", MaterialIconKind.Delete);
        // This cast relies on CreateActionButton setting Content to a MaterialIcon. If the button
        // content becomes another type, the cast fails at runtime.
        BindResource((MaterialIcon)deleteButton.Content!, MaterialIcon.ForegroundProperty, "StatusDanger");
        actions.Children.Add(deleteButton);

        return card;
    }

    /// <summary>
    /// The path argument is a binding path on the item, and the two keys are resource keys for the
    /// colours; semiBold only changes the font weight.
    /// </summary>
    private static Border CreateBadge(string path, string backgroundKey, string foregroundKey, bool semiBold)
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3)
        };
        BindResource(badge, Border.BackgroundProperty, backgroundKey);

        var text = new TextBlock { FontSize = 11 };
        if (semiBold)
        {
            text.FontWeight = FontWeight.SemiBold;
        }
        text.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        badge.Child = text;

        return badge;
    }

    private static MaterialIcon CreateMetaIcon(MaterialIconKind kind)
    {
        // Meta icons are 14 pixels, smaller than the 18-pixel action icons, and use the same muted
        // colour as the meta texts.
        var icon = new MaterialIcon { Kind = kind, Width = 14, Height = 14 };
        BindResource(icon, MaterialIcon.ForegroundProperty, "TextMuted");
        return icon;
    }

    /// <summary>
    /// The toolTipKey argument names a resource, and commandName names a command property on the
    /// list's DataContext, not on the item.
    /// </summary>
    private static Button CreateActionButton(string toolTipKey, string commandName, MaterialIconKind kind)
    {
        var button = new Button();
        button.Classes.Add("SyneniaIcon");
        BindResource(button, ToolTip.TipProperty, toolTipKey);
        // The card's own DataContext is the item, so the command is looked up on the DataContext
        // of the nearest ItemsControl ancestor. Outside an ItemsControl this binding finds no
        // source and the button has no command.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty Binding passes the whole DataContext, that is the item itself, as the
        // parameter, so one shared command knows which scheduled chat to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = new MaterialIcon { Kind = kind, Width = 18, Height = 18 };
        return button;
    }
}
