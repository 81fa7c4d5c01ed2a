/*
 * Builds the processes page's whole visual tree in code. InitializeComponent stacks a header,
 * status cards, the process list and an empty-state card inside a scrolling panel, then layers
 * three modal overlays above it in one Grid. Every control binds by property or command name to
 * the inherited DataContext, so the view holds no reference to a view model. Cards and dialogs
 * show and hide only through bound booleans. Strings and brushes come from dynamic resources
 * through Resource, so they follow resource changes at runtime.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Synenia.App.Core.Models;
using Synenia.App.Core.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProcessesPage : UserControl
{
    /// <summary>
    /// Child order here is the on-screen order. All root Grid children share one cell, and the
    /// overlays come after the ScrollViewer. Only the page stack scrolls, so an open dialog stays
    /// fixed over the viewport instead of scrolling away with the content.
    /// </summary>
    private void InitializeComponent()
    {
        var pageStack = new StackPanel { Spacing = 24, Margin = new Thickness(30, 20, 30, 20) };
        pageStack.Children.Add(BuildHeader());
        pageStack.Children.Add(BuildErrorCard());
        pageStack.Children.Add(BuildRecordingCard());
        pageStack.Children.Add(BuildReplayCard());
        pageStack.Children.Add(BuildLoadingIndicator());
        pageStack.Children.Add(BuildProcessList());
        pageStack.Children.Add(BuildEmptyState());

        var root = new Grid();
        root.Children.Add(new ScrollViewer { Content = pageStack });
        root.Children.Add(BuildNewRecordingDialog());
        root.Children.Add(BuildEditDialog());
        root.Children.Add(BuildFlowDialog());
        Content = root;
    }

    /// <summary>
    /// The header grid's "*,Auto" columns give the titles all leftover width and keep the action
    /// buttons at their natural width on the right edge.
    /// </summary>
    private static Control BuildHeader()
    {
        var title = ResourceText("Processes_Title");
        title.Classes.Add("PageTitle");
        var subtitle = ResourceText("Processes_Subtitle");
        subtitle.Classes.Add("PageSubtitle");

        var titles = new StackPanel();
        Grid.SetColumn(titles, 0);
        titles.Children.Add(title);
        titles.Children.Add(subtitle);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 1);
        actions.Children.Add(CommandButton("SyneniaSecondary", "LoadProcessesCommand", MaterialIconKind.Refresh, "Common_Refresh", 8));
        var record = CommandButton("SyneniaPrimary", "ShowNewRecordingDialogCommand", MaterialIconKind.RecordRec, "Processes_StartRecording", 8);
        // The visibility binding is applied after CommandButton returns, so only the record button
        // hides when IsRecordingAvailable is false; the refresh button stays visible.
        record.Bind(Visual.IsVisibleProperty, new Binding("IsRecordingAvailable"));
        actions.Children.Add(record);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(titles);
        header.Children.Add(actions);
        return header;
    }

    private static Control BuildErrorCard()
    {
        // Background and foreground colours here are parsed literals rather than Resource lookups,
        // so this card keeps the same orange palette under any theme.
        var card = new Border { Background = Brush.Parse("#FFF3E0") };
        card.Classes.Add("SyneniaCard");
        // IsNotNullOrEmpty makes both null and an empty ErrorMessage hide the card, so clearing
        // the message with either value dismisses it.
        card.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });

        var icon = Icon(MaterialIconKind.AlertCircle, 20);
        icon.Foreground = Brush.Parse("#E65100");

        var message = new TextBlock
        {
            Foreground = Brush.Parse("#E65100"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        message.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(icon);
        row.Children.Add(message);
        card.Child = row;
        return card;
    }

    /// <summary>
    /// Shown while IsRecording is true. A pulsing red dot and the bound status text sit on the
    /// left, and the stop button sits on the right.
    /// </summary>
    private static Control BuildRecordingCard()
    {
        var card = new Border();
        card.Classes.Add("SyneniaCard");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsRecording"));

        var indicator = new Ellipse { Width = 12, Height = 12 };
        indicator.Bind(Shape.FillProperty, Resource("DangerRed"));
        // The style is added to the ellipse's own Styles and selects Ellipse, so it matches this
        // control. The one-second looping animation fades opacity from 1 to 0.3 at the midpoint
        // and back to 1, which gives a steady pulse.
        indicator.Styles.Add(new Style(x => x.OfType<Ellipse>())
        {
            Animations =
            {
                new Animation
                {
                    Duration = TimeSpan.FromSeconds(1),
                    IterationCount = IterationCount.Infinite,
                    Children =
                    {
                        new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 1d) } },
                        new KeyFrame { Cue = new Cue(0.5), Setters = { new Setter(Visual.OpacityProperty, 0.3) } },
                        new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } }
                    }
                }
            }
        });

        var status = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        status.Bind(TextBlock.TextProperty, new Binding("RecordingStatusText"));
        status.Bind(TextBlock.ForegroundProperty, Resource("DangerRed"));

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        Grid.SetColumn(statusRow, 0);
        statusRow.Children.Add(indicator);
        statusRow.Children.Add(status);

        var stop = CommandButton("SyneniaSecondary", "StopRecordingCommand", MaterialIconKind.Stop, "Processes_Stop", 6);
        Grid.SetColumn(stop, 2);

        // Column 1 ("*") holds nothing. It absorbs all spare width, which pushes the stop button
        // in column 2 to the far right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(statusRow);
        grid.Children.Add(stop);
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Shown while IsReplaying is true. It has the same header layout as the recording card, plus a
    /// progress bar and a step counter underneath.
    /// </summary>
    private static Control BuildReplayCard()
    {
        var card = new Border();
        card.Classes.Add("SyneniaCard");
        card.Bind(Visual.IsVisibleProperty, new Binding("IsReplaying"));

        var icon = Icon(MaterialIconKind.Play, 20);
        icon.Bind(TemplatedControl.ForegroundProperty, Resource("AccentBlue"));

        var status = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        status.Bind(TextBlock.TextProperty, new Binding("ReplayStatusText"));
        status.Bind(TextBlock.ForegroundProperty, Resource("TextPrimary"));

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(statusRow, 0);
        statusRow.Children.Add(icon);
        statusRow.Children.Add(status);

        var cancel = CommandButton("SyneniaSecondary", "StopReplayCommand", MaterialIconKind.Stop, "Common_Cancel", 6);
        Grid.SetColumn(cancel, 2);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(statusRow);
        grid.Children.Add(cancel);

        // With a range of 0 to 100, ReplayProgress is read as a percentage. A value of 50 fills
        // half the bar, whatever the total step count.
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6 };
        progress.Bind(RangeBase.ValueProperty, new Binding("ReplayProgress"));
        progress.Bind(TemplatedControl.ForegroundProperty, Resource("AccentBlue"));

        var stepText = new TextBlock { FontSize = 12 };
        stepText.Bind(TextBlock.ForegroundProperty, Resource("TextSecondary"));
        // The format string is a literal rather than a resource. With ReplayCurrentStep 3 and
        // ReplayTotalSteps 10, the text reads "Schritt 3 von 10".
        stepText.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "Schritt {0} von {1}",
            Bindings =
            {
                new Binding("ReplayCurrentStep"),
                new Binding("ReplayTotalSteps")
            }
        });

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(grid);
        stack.Children.Add(progress);
        stack.Children.Add(stepText);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Visible only while IsLoading is true. The loading glyph is a static icon; nothing here
    /// animates it.
    /// </summary>
    private static Control BuildLoadingIndicator()
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 8 };
        panel.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));

        var icon = Icon(MaterialIconKind.Loading, 24);
        icon.Bind(TemplatedControl.ForegroundProperty, Resource("AccentBlue"));

        var text = ResourceText("Processes_Loading");
        text.FontSize = 14;
        text.Bind(TextBlock.ForegroundProperty, Resource("TextSecondary"));
        text.HorizontalAlignment = HorizontalAlignment.Center;

        panel.Children.Add(icon);
        panel.Children.Add(text);
        return panel;
    }

    /// <summary>
    /// The FuncDataTemplate ignores its item and namespace arguments and builds a fresh row through
    /// BuildProcessItem for each ProcessDefinition. Each row reads its data from the DataContext
    /// that the ItemsControl assigns to it. BuildProcessesPanel supplies the panel that lays the
    /// rows out.
    /// </summary>
    private Control BuildProcessList()
    {
        var list = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildProcessesPanel),
            ItemTemplate = new FuncDataTemplate<ProcessDefinition>((_, _) => BuildProcessItem())
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Processes"));
        return list;
    }

    private static Control BuildEmptyState()
    {
        var card = new Border { HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 400 };
        card.Classes.Add("SyneniaCard");
        // The "!" prefix negates Processes.Count as a boolean. A count of 0 becomes true and shows
        // the card, while any non-zero count hides it. IsLoading is not consulted here.
        card.Bind(Visual.IsVisibleProperty, new Binding("!Processes.Count"));

        var icon = Icon(MaterialIconKind.RecordRec, 32);
        icon.Bind(TemplatedControl.ForegroundProperty, Resource("AccentBlue"));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;

        // A corner radius of 32 is half of the 64-pixel side, which rounds the square border into
        // a circle behind the icon.
        var iconCircle = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = icon
        };
        iconCircle.Bind(Border.BackgroundProperty, Resource("AccentBlueSubtle"));

        var title = ResourceText("Processes_Empty");
        title.FontSize = 16;
        title.FontWeight = FontWeight.SemiBold;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimary"));

        var description = ResourceText("Processes_EmptyDesc");
        description.FontSize = 13;
        description.TextWrapping = TextWrapping.Wrap;
        description.TextAlignment = TextAlignment.Center;
        description.Bind(TextBlock.ForegroundProperty, Resource("TextSecondary"));
        description.MaxWidth = 350;

        var stack = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(iconCircle);
        stack.Children.Add(title);
        stack.Children.Add(description);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Name and description bind two-way by default through TextBox.Text, so the view model sees
    /// edits before StartRecordingCommand runs. The cancel and start commands are also left to the
    /// view model to close the overlay.
    /// </summary>
    private static Control BuildNewRecordingDialog()
    {
        var title = ResourceText("Processes_NewRecording");
        title.FontSize = 18;
        title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimary"));

        var nameBox = new TextBox();
        nameBox.Bind(TextBox.TextProperty, new Binding("NewProcessName"));
        nameBox.Bind(TextBox.WatermarkProperty, Resource("Processes_NameWatermark"));

        var nameField = new StackPanel { Spacing = 4 };
        nameField.Children.Add(FieldLabel("Processes_Name"));
        nameField.Children.Add(nameBox);

        var descriptionBox = new TextBox();
        descriptionBox.Bind(TextBox.TextProperty, new Binding("NewProcessDescription"));
        descriptionBox.Bind(TextBox.WatermarkProperty, Resource("Processes_DescriptionWatermark"));
        // AcceptsReturn lets Enter insert a newline, and wrapping with a 60-pixel minimum height
        // keeps room for several lines of description.
        descriptionBox.AcceptsReturn = true;
        descriptionBox.MinHeight = 60;
        descriptionBox.TextWrapping = TextWrapping.Wrap;

        var descriptionField = new StackPanel { Spacing = 4 };
        descriptionField.Children.Add(FieldLabel("Processes_DescriptionOptional"));
        descriptionField.Children.Add(descriptionBox);

        var infoIcon = Icon(MaterialIconKind.InformationOutline, 18);
        infoIcon.Bind(TemplatedControl.ForegroundProperty, Resource("AccentBlue"));

        var infoText = ResourceText("Processes_RecordingInfo");
        infoText.FontSize = 12;
        infoText.TextWrapping = TextWrapping.Wrap;
        infoText.Bind(TextBlock.ForegroundProperty, Resource("AccentBlue"));
        infoText.MaxWidth = 350;

        var infoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        infoRow.Children.Add(infoIcon);
        infoRow.Children.Add(infoText);

        var info = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = infoRow
        };
        info.Bind(Border.BackgroundProperty, Resource("AccentBlueSubtle"));

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        buttons.Children.Add(TextButton("CancelNewRecordingCommand", "Common_Cancel"));
        buttons.Children.Add(CommandButton("SyneniaPrimary", "StartRecordingCommand", MaterialIconKind.RecordRec, "Processes_StartRecording", 6));

        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(title);
        stack.Children.Add(nameField);
        stack.Children.Add(descriptionField);
        stack.Children.Add(info);
        stack.Children.Add(buttons);

        // A PositiveInfinity maximum height leaves this dialog uncapped vertically, so it grows to
        // fit its fixed set of fields.
        return Overlay("IsNewRecordingDialogOpen", 480, double.PositiveInfinity, stack);
    }

    /// <summary>
    /// The "Auto,*,Auto" rows keep the title, fields and buttons at natural height. The step list
    /// in the star row takes whatever remains under the 700-pixel cap and scrolls when EditSteps
    /// outgrows it, so Save and Cancel stay reachable.
    /// </summary>
    private Control BuildEditDialog()
    {
        var title = ResourceText("Processes_EditTitle");
        title.FontSize = 20;
        title.FontWeight = FontWeight.Bold;
        title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimary"));

        var nameBox = new TextBox();
        nameBox.Bind(TextBox.TextProperty, new Binding("EditProcessName"));

        var nameField = new StackPanel { Spacing = 4 };
        nameField.Children.Add(FieldLabel("Processes_Name"));
        nameField.Children.Add(nameBox);

        var descriptionBox = new TextBox();
        descriptionBox.Bind(TextBox.TextProperty, new Binding("EditProcessDescription"));
        descriptionBox.Bind(TextBox.WatermarkProperty, Resource("Processes_Optional"));
        descriptionBox.AcceptsReturn = true;
        descriptionBox.MinHeight = 40;
        descriptionBox.TextWrapping = TextWrapping.Wrap;

        var descriptionField = new StackPanel { Spacing = 4 };
        descriptionField.Children.Add(FieldLabel("Processes_Description"));
        descriptionField.Children.Add(descriptionBox);

        var top = new StackPanel { Spacing = 16, Margin = new Thickness(0, 0, 0, 16) };
        Grid.SetRow(top, 0);
        top.Children.Add(title);
        top.Children.Add(nameField);
        top.Children.Add(descriptionField);

        // Each ProcessStep in EditSteps gets its own control from BuildEditStepItem, placed on the
        // panel that BuildEditStepsPanel returns. This is the same template pattern the main
        // process list uses.
        var steps = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildEditStepsPanel),
            ItemTemplate = new FuncDataTemplate<ProcessStep>((_, _) => BuildEditStepItem())
        };
        steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("EditSteps"));

        var stepsScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = steps
        };
        Grid.SetRow(stepsScroller, 1);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        Grid.SetRow(buttons, 2);
        buttons.Children.Add(TextButton("CloseEditDialogCommand", "Common_Cancel"));
        buttons.Children.Add(CommandButton("SyneniaPrimary", "SaveProcessCommand", MaterialIconKind.ContentSave, "Common_Save", 6));

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        grid.Children.Add(top);
        grid.Children.Add(stepsScroller);
        grid.Children.Add(buttons);

        return Overlay("IsEditDialogOpen", 700, 700, grid);
    }

    /// <summary>
    /// Shown while IsFlowViewOpen is true. It lists FlowNodes in a scrolling middle row between a
    /// header and a close button, using the same three-row layout as the edit dialog.
    /// </summary>
    private Control BuildFlowDialog()
    {
        var icon = Icon(MaterialIconKind.Sitemap, 24);
        icon.Bind(TemplatedControl.ForegroundProperty, Resource("AccentBlue"));

        var title = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // FallbackValue supplies the title whenever the path cannot resolve, for example while
        // FlowProcess is null before a process is chosen.
        title.Bind(TextBlock.TextProperty, new Binding("FlowProcess.Name") { FallbackValue = "Flow-Ansicht" });
        title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimary"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 16)
        };
        Grid.SetRow(header, 0);
        header.Children.Add(icon);
        header.Children.Add(title);

        var nodes = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildFlowNodesPanel),
            ItemTemplate = new FuncDataTemplate<FlowNode>((_, _) => BuildFlowNodeItem())
        };
        nodes.Bind(ItemsControl.ItemsSourceProperty, new Binding("FlowNodes"));

        var nodesScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = nodes
        };
        Grid.SetRow(nodesScroller, 1);

        // Unlike CommandButton, this button takes its content straight from the resource string,
        // so it shows text with no icon.
        var close = new Button();
        Grid.SetRow(close, 2);
        close.Classes.Add("SyneniaSecondary");
        close.Bind(ContentControl.ContentProperty, Resource("Common_Close"));
        close.Bind(Button.CommandProperty, new Binding("CloseFlowViewCommand"));
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(0, 16, 0, 0);

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        grid.Children.Add(header);
        grid.Children.Add(nodesScroller);
        grid.Children.Add(close);

        return Overlay("IsFlowViewOpen", 600, 700, grid);
    }

    /// <summary>
    /// Wraps dialog content in a full-area, half-transparent black layer with ZIndex 100. Because
    /// that layer has a background, it covers the page beneath it. The inner dialog is centred and
    /// capped at maxWidth and maxHeight. Passing PositiveInfinity for either cap leaves that side
    /// sized by its content.
    /// </summary>
    private static Border Overlay(string visibleWhen, double maxWidth, double maxHeight, Control content)
    {
        var dialog = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(32),
            MaxWidth = maxWidth,
            MaxHeight = maxHeight,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 8 32 0 #40000000"),
            Child = content
        };
        dialog.Bind(Border.BackgroundProperty, Resource("DialogBackground"));

        var overlay = new Border
        {
            Background = Brush.Parse("#80000000"),
            ZIndex = 100,
            Child = dialog
        };
        // visibleWhen is a binding path on the DataContext, so the overlay, and the dialog inside
        // it, open and close only by changing that boolean.
        overlay.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return overlay;
    }

    /// <summary>
    /// Builds a styled button with a 16-pixel icon followed by resource text, with spacing as the
    /// gap between them. The command resolves by name on the DataContext, so a misspelt name yields
    /// a button with no command rather than a build error.
    /// </summary>
    private static Button CommandButton(string styleClass, string command, MaterialIconKind icon, string textKey, double spacing)
    {
        var text = ResourceText(textKey);
        text.VerticalAlignment = VerticalAlignment.Center;

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        content.Children.Add(Icon(icon, 16));
        content.Children.Add(text);

        var button = new Button();
        button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new Binding(command));
        button.Content = content;
        return button;
    }

    /// <summary>
    /// A secondary-styled button whose whole content is the resource string, used for the plain
    /// cancel actions in the dialogs.
    /// </summary>
    private static Button TextButton(string command, string textKey)
    {
        var button = new Button();
        button.Classes.Add("SyneniaSecondary");
        button.Bind(Button.CommandProperty, new Binding(command));
        button.Bind(ContentControl.ContentProperty, Resource(textKey));
        return button;
    }

    /// <summary>
    /// Builds a small resource-text label coloured with TextSecondary, placed above each TextBox in
    /// the dialogs.
    /// </summary>
    private static TextBlock FieldLabel(string key)
    {
        var label = ResourceText(key);
        label.FontSize = 13;
        label.Bind(TextBlock.ForegroundProperty, Resource("TextSecondary"));
        return label;
    }

    /// <summary>
    /// Returns a TextBlock whose text tracks the resource named by key. Callers set font, colour
    /// and alignment themselves afterwards.
    /// </summary>
    private static TextBlock ResourceText(string key)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, Resource(key));
        return text;
    }

    private static MaterialIcon Icon(MaterialIconKind kind, double size) =>
        new MaterialIcon { Kind = kind, Width = size, Height = size };

    /// <summary>
    /// Wraps a DynamicResourceExtension so one helper serves both string and brush properties
    /// through Bind. The key resolves from the control's place in the tree, and the value updates
    /// when that resource changes.
    /// </summary>
    private static BindingBase Resource(string key) => new DynamicResourceExtension(key);
}
