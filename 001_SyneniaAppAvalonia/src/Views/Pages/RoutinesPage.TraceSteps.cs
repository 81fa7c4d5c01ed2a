/*
 * Builds two data-bound item controls in code for the routines page: a trace card for one recorded
 * execution step, and a link button for one reference. Neither control sets its own data source.
 * Each binding resolves by property name against whatever DataContext the host list gives the
 * control, and theme colours come from dynamic resources. The shared NotEmpty helper hides each
 * optional trace part, while the link button keeps its reference Url in Tag for the click handler
 * to read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class RoutinesPage : UserControl
{
    /// <summary>
    /// Avalonia reads the comma-separated names as an ordered fallback list, so the first installed
    /// family is used.
    /// </summary>
    private const string MonospaceFonts = "Menlo, Consolas, monospace";

    /// <summary>
    ///     Recent executions as rich text trace blocks. Each row has a coloured
    ///     header (Type + ToolName), followed by the thought, the arguments and
    ///     the observation in monospace, and the final answer. Every part is
    ///     hidden when its text is empty.
    /// </summary>
    private static Control BuildHistoryStep()
    {
        var card = new Border
        {
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 4),
        };
        // A dynamic resource re-resolves when the theme's resources change. A one-time lookup
        // would freeze the background at its build-time colour.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceSubtle"));

        var body = new StackPanel { Spacing = 4 };
        card.Child = body;

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        body.Children.Add(header);

        var typeText = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold };
        // The binding has no source and no visibility converter, so the type label always shows
        // and reads Type from the card's DataContext.
        typeText.Bind(TextBlock.TextProperty, new Binding("Type"));
        typeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
        header.Children.Add(typeText);

        var toolText = new TextBlock { FontSize = 10 };
        toolText.Bind(TextBlock.TextProperty, new Binding("ToolName"));
        toolText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        // Only the tool name is hidden when empty, so the header still shows the type alone.
        toolText.Bind(Visual.IsVisibleProperty, NotEmpty("ToolName"));
        header.Children.Add(toolText);

        var thoughtText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        thoughtText.Bind(TextBlock.TextProperty, new Binding("Thought"));
        thoughtText.Bind(Visual.IsVisibleProperty, NotEmpty("Thought"));
        body.Children.Add(thoughtText);

        var argumentsText = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily(MonospaceFonts),
            TextWrapping = TextWrapping.Wrap,
        };
        // Arguments appear as raw text, wrapped in the monospace font.
        argumentsText.Bind(TextBlock.TextProperty, new Binding("ArgumentsJson"));
        argumentsText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        argumentsText.Bind(Visual.IsVisibleProperty, NotEmpty("ArgumentsJson"));
        body.Children.Add(argumentsText);

        // MaxLines 6 with CharacterEllipsis caps long observations at six lines ending in an
        // ellipsis, so one verbose result cannot stretch the card.
        var observationText = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily(MonospaceFonts),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 6,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        observationText.Bind(TextBlock.TextProperty, new Binding("Observation"));
        observationText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        observationText.Bind(Visual.IsVisibleProperty, NotEmpty("Observation"));
        body.Children.Add(observationText);

        var answerText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        answerText.Bind(TextBlock.TextProperty, new Binding("FinalAnswer"));
        answerText.Bind(Visual.IsVisibleProperty, NotEmpty("FinalAnswer"));
        body.Children.Add(answerText);

        return card;
    }

    /// <summary>
    ///     A reference row: a ghost button carrying the reference Url in its Tag
    ///     and showing "↗ " followed by the Title.
    /// </summary>
    private Control BuildReferenceLink()
    {
        // The method is an instance member because the click handler attached below is an instance
        // method of the page.
        var button = new Button
        {
            Padding = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Classes.Add("SyneniaGhost");
        button.Bind(Control.TagProperty, new Binding("Url"));
        // The handler is registered on the button itself, so it runs for that button's own Click
        // and can read the Url from the sender's Tag.
        button.AddHandler(Button.ClickEvent, OpenReferenceLink_Click, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var label = new TextBlock { FontSize = 11 };
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));

        // Only this Run is bound, so the literal arrow prefix stays in place. Binding the whole
        // TextBlock's Text would replace it.
        var titleRun = new Run();
        titleRun.Bind(Run.TextProperty, new Binding("Title"));

        label.Inlines = new InlineCollection
        {
            new Run { Text = "↗ " },
            titleRun,
        };

        button.Content = label;
        return button;
    }

    /// <summary>
    /// Null or "" converts to false and hides the control. Whitespace-only text counts as non-empty
    /// and stays visible.
    /// </summary>
    private static Binding NotEmpty(string path) =>
        new(path) { Converter = StringConverters.IsNotNullOrEmpty };
}
