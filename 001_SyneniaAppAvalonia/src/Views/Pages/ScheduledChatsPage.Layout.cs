/*
 * Builds the whole scheduled chats page in code: a three-row grid holding a header, three summary
 * cards and a content area, plus two modal overlays that lie over all rows. Most texts, brushes
 * and styles come from dynamic resource keys, and values, visibility and commands come from
 * bindings resolved against the page's DataContext, so the page keeps no data of its own. The edit
 * dialog shows or hides its weekday, day-of-month and e-mail fields from the selected combo box
 * indices. It also registers three labels in a name scope that is attached to the page and
 * completed after every builder has run. Small static factories build labels, combo items, check
 * boxes and buttons with the same resource-and-binding pattern.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>
/// Page for displaying and managing all scheduled chats. Shows summary cards,
/// the list of tasks, the create/edit dialog and the execution history dialog.
/// </summary>
public partial class ScheduledChatsPage : UserControl
{
    /// <summary>
    /// Each dialog parses this one string with Brush.Parse, so both overlays get their own brush
    /// but the same tint.
    /// </summary>
    private const string DialogOverlayBrush = "#80000000";

    public ScheduledChatsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Children are added in draw order, so the two dialog overlays come last and, when visible,
    /// sit above the header, cards and list. BuildEditDialog registers its labels in the fresh
    /// scope. Attaching the scope to the page and then calling Complete seals it against later
    /// registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        root.Children.Add(BuildHeader());
        root.Children.Add(BuildSummaryCards());
        root.Children.Add(BuildContent());
        root.Children.Add(BuildEditDialog(nameScope));
        root.Children.Add(BuildExecutionHistoryDialog());
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control BuildHeader()
    {
        var titles = new StackPanel();
        titles.Children.Add(CreateResourceText("Scheduled_Title", "PageTitle"));
        titles.Children.Add(CreateResourceText("Scheduled_Subtitle", "PageSubtitle"));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        // The command is bound by path, so it resolves against the DataContext the page inherits.
        actions.Children.Add(CreateIconButton("SyneniaSecondary", "LoadScheduledChatsCommand", MaterialIconKind.Refresh, "Common_Refresh"));
        actions.Children.Add(CreateIconButton("SyneniaPrimary", "OpenCreateDialogCommand", MaterialIconKind.Plus, "Scheduled_NewTask"));

        // Both panels share the single cell of headerGrid: the titles start at the left and the
        // actions align right, so they sit on one line without column definitions.
        var headerGrid = new Grid();
        headerGrid.Children.Add(titles);
        headerGrid.Children.Add(actions);

        var header = new Border
        {
            Padding = new Thickness(30, 20, 30, 0),
            Child = headerGrid
        };
        // Row 0 of the root grid has Auto height, so the header takes only the space it needs.
        Grid.SetRow(header, 0);
        return header;
    }

    private Control BuildSummaryCards()
    {
        var cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        // The margins give 8 right, then 4 and 4, then 8 left. That leaves a 12-unit gap between
        // neighbours (8+4 and 4+8), and each card gives up 8 units in all, so the three star
        // columns keep equal card widths.
        cards.Children.Add(CreateSummaryCard(0, new Thickness(0, 0, 8, 0), "Scheduled_ActiveTasks", "ActiveCount", "StatusSuccess", MaterialIconKind.CheckCircle));
        cards.Children.Add(CreateSummaryCard(1, new Thickness(4, 0, 4, 0), "Scheduled_TotalExecutions", "TotalExecutions", "AccentBlue", MaterialIconKind.ChartLine));
        cards.Children.Add(CreateSummaryCard(2, new Thickness(8, 0, 0, 0), "Scheduled_Upcoming", "UpcomingCount", "StatusWarning", MaterialIconKind.ClockOutline));

        var container = new Border
        {
            Padding = new Thickness(30, 16, 30, 0),
            Child = cards
        };
        Grid.SetRow(container, 1);
        return container;
    }

    /// <summary>
    /// Builds one card: a title and a bound number stacked on the left, and an icon right-aligned
    /// in the same grid cell. brushKey colours both the number and the icon, so each card keeps one
    /// accent, for example "StatusSuccess" for the active count. valuePath is resolved against the
    /// DataContext the card inherits.
    /// </summary>
    private static Control CreateSummaryCard(int column, Thickness margin, string titleKey, string valuePath, string brushKey, MaterialIconKind icon)
    {
        var title = CreateResourceText(titleKey);
        title.FontSize = 13;
        BindResource(title, TextBlock.ForegroundProperty, "TextSecondary");

        var value = new TextBlock
        {
            FontSize = 28,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 4, 0, 0)
        };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        BindResource(value, TextBlock.ForegroundProperty, brushKey);

        var texts = new StackPanel();
        texts.Children.Add(title);
        texts.Children.Add(value);

        var cardIcon = new MaterialIcon
        {
            Kind = icon,
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(cardIcon, TemplatedControl.ForegroundProperty, brushKey);

        var cardGrid = new Grid();
        cardGrid.Children.Add(texts);
        cardGrid.Children.Add(cardIcon);

        var card = new Border
        {
            Margin = margin,
            Padding = new Thickness(20),
            Child = cardGrid
        };
        card.Classes.Add("SyneniaCard");
        Grid.SetColumn(card, column);
        return card;
    }

    private Control BuildContent()
    {
        // All three children of this grid share one cell, and their IsVisible bindings decide what
        // shows: the spinner while IsLoading is set, the empty card when the list count is zero,
        // and the list when the count is not zero.
        var content = new Grid { Margin = new Thickness(30, 16, 30, 30) };
        Grid.SetRow(content, 2);

        // Loading indicator
        var loading = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        loading.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));

        var loadingIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Loading,
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(loadingIcon, TemplatedControl.ForegroundProperty, "AccentBlue");
        loading.Children.Add(loadingIcon);

        var loadingText = CreateResourceText("Common_Loading");
        loadingText.FontSize = 14;
        BindResource(loadingText, TextBlock.ForegroundProperty, "TextSecondary");
        loadingText.HorizontalAlignment = HorizontalAlignment.Center;
        loadingText.Margin = new Thickness(0, 8, 0, 0);
        loading.Children.Add(loadingText);

        content.Children.Add(loading);

        // Empty state
        var emptyCard = new Border
        {
            Padding = new Thickness(40),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        emptyCard.Classes.Add("SyneniaCard");
        // The leading "!" makes the binding negate the count as a bool: a count of 0 shows the
        // empty card, and a count of 3 hides it.
        emptyCard.Bind(Visual.IsVisibleProperty, new Binding("!ScheduledChats.Count"));

        var emptyStack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 16
        };

        var emptyIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.CalendarClock,
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(emptyIcon, TemplatedControl.ForegroundProperty, "AccentBlue");

        // A width and height of 64 with a corner radius of 32 (half the side) turn the border into
        // a circle behind the 32-unit icon.
        var emptyIconCircle = new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = emptyIcon
        };
        BindResource(emptyIconCircle, Border.BackgroundProperty, "AccentBlueSubtle");
        emptyStack.Children.Add(emptyIconCircle);

        var emptyTitle = CreateResourceText("Scheduled_Empty");
        emptyTitle.FontSize = 16;
        emptyTitle.FontWeight = FontWeight.SemiBold;
        BindResource(emptyTitle, TextBlock.ForegroundProperty, "TextPrimary");
        emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;
        emptyStack.Children.Add(emptyTitle);

        var emptyDescription = CreateResourceText("Scheduled_EmptyDesc");
        emptyDescription.FontSize = 13;
        BindResource(emptyDescription, TextBlock.ForegroundProperty, "TextSecondary");
        emptyDescription.HorizontalAlignment = HorizontalAlignment.Center;
        // Wrapping with a MaxWidth of 400 keeps a long description inside the card instead of
        // widening it.
        emptyDescription.TextWrapping = TextWrapping.Wrap;
        emptyDescription.MaxWidth = 400;
        emptyDescription.TextAlignment = TextAlignment.Center;
        emptyStack.Children.Add(emptyDescription);

        // This button uses the same command as the header's new-task button, so both open the same
        // create dialog.
        var createFirstButton = CreateIconButton("SyneniaPrimary", "OpenCreateDialogCommand", MaterialIconKind.Plus, "Scheduled_CreateFirst");
        createFirstButton.HorizontalAlignment = HorizontalAlignment.Center;
        createFirstButton.Margin = new Thickness(0, 8, 0, 0);
        emptyStack.Children.Add(createFirstButton);

        emptyCard.Child = emptyStack;
        content.Children.Add(emptyCard);

        // Task list
        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildScheduledChatCard())
        };
        // Each item gets its layout from BuildScheduledChatCard, and the item becomes its
        // DataContext, so bindings in that layout resolve against a single task.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("ScheduledChats"));

        var listScroller = new ScrollViewer { Content = list };
        // With no converter, the count becomes a bool for IsVisible, so the list appears when
        // ScheduledChats has at least one item. This mirrors the negated binding on the empty
        // card.
        listScroller.Bind(Visual.IsVisibleProperty, new Binding("ScheduledChats.Count"));
        content.Children.Add(listScroller);

        return content;
    }

    /// <summary>
    /// Builds the create/edit form inside a modal overlay. Both title blocks are always present,
    /// and IsEditing picks which one shows. Text fields, combo boxes and the date picker bind
    /// TwoWay to the Dialog* properties, so edits reach the view model, while Save and Cancel only
    /// invoke commands. The nameScope parameter receives three labels so they can be found by name
    /// from the page.
    /// </summary>
    private Control BuildEditDialog(INameScope nameScope)
    {
        var form = new StackPanel { Spacing = 16 };

        var newTitle = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        BindResource(newTitle, TextBlock.ForegroundProperty, "TextPrimary");
        newTitle.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
        BindResource(newTitle, TextBlock.TextProperty, "Scheduled_NewTaskTitle");
        form.Children.Add(newTitle);

        var editTitle = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        BindResource(editTitle, TextBlock.ForegroundProperty, "TextPrimary");
        editTitle.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));
        BindResource(editTitle, TextBlock.TextProperty, "Scheduled_EditTaskTitle");
        form.Children.Add(editTitle);

        // Name
        var nameField = new StackPanel { Spacing = 4 };
        nameField.Children.Add(CreateFieldLabel("Scheduled_NameLabel"));
        var nameBox = new TextBox();
        nameBox.Bind(TextBox.TextProperty, new Binding("DialogName") { Mode = BindingMode.TwoWay });
        BindResource(nameBox, TextBox.WatermarkProperty, "Scheduled_NameWatermark");
        nameField.Children.Add(nameBox);
        form.Children.Add(nameField);

        // Description
        var descriptionField = new StackPanel { Spacing = 4 };
        descriptionField.Children.Add(CreateFieldLabel("Scheduled_Description"));
        var descriptionBox = new TextBox();
        descriptionBox.Bind(TextBox.TextProperty, new Binding("DialogDescription") { Mode = BindingMode.TwoWay });
        BindResource(descriptionBox, TextBox.WatermarkProperty, "Scheduled_DescriptionWatermark");
        descriptionField.Children.Add(descriptionBox);
        form.Children.Add(descriptionField);

        // Prompt
        var promptField = new StackPanel { Spacing = 4 };
        promptField.Children.Add(CreateFieldLabel("Scheduled_Prompt"));
        var promptBox = new TextBox();
        promptBox.Bind(TextBox.TextProperty, new Binding("DialogPrompt") { Mode = BindingMode.TwoWay });
        BindResource(promptBox, TextBox.WatermarkProperty, "Scheduled_PromptWatermark");
        // AcceptsReturn lets Enter add new lines to the prompt. With wrapping and a MinHeight of
        // 80, the box grows for multi-line prompts.
        promptBox.AcceptsReturn = true;
        promptBox.MinHeight = 80;
        promptBox.TextWrapping = TextWrapping.Wrap;
        promptField.Children.Add(promptBox);
        form.Children.Add(promptField);

        // Frequency
        var frequencyField = new StackPanel { Spacing = 4 };
        frequencyField.Children.Add(CreateFieldLabel("Scheduled_Frequency"));
        var frequencyBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        frequencyBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("DialogFrequencyIndex") { Mode = BindingMode.TwoWay });
        // Item order fixes the index values the view model receives: Once 0, Daily 1, Weekly 2,
        // Monthly 3, Yearly 4. The weekday and day-of-month panels below test for 2 and 3, so
        // reordering these items means changing those converters too.
        frequencyBox.Items.Add(CreateResourceComboBoxItem("Scheduled_Once"));
        frequencyBox.Items.Add(CreateResourceComboBoxItem("Scheduled_Daily"));
        frequencyBox.Items.Add(CreateResourceComboBoxItem("Scheduled_Weekly"));
        frequencyBox.Items.Add(CreateResourceComboBoxItem("Scheduled_Monthly"));
        frequencyBox.Items.Add(CreateResourceComboBoxItem("Scheduled_Yearly"));
        frequencyField.Children.Add(frequencyBox);
        form.Children.Add(frequencyField);

        // Time
        var timeField = new StackPanel { Spacing = 4 };
        timeField.Children.Add(CreateFieldLabel("Scheduled_Time"));
        var timeBox = new TextBox();
        // Bound as plain text, so the entered time reaches DialogScheduleTime as typed; the
        // watermark only hints at a format.
        timeBox.Bind(TextBox.TextProperty, new Binding("DialogScheduleTime") { Mode = BindingMode.TwoWay });
        timeBox.Watermark = "09:00";
        timeField.Children.Add(timeBox);
        form.Children.Add(timeField);

        // Weekdays
        var weekdaysField = new StackPanel { Spacing = 4 };
        // Weekdays are asked for weekly tasks only (frequency index 2).
        weekdaysField.Bind(Visual.IsVisibleProperty, new Binding("DialogFrequencyIndex") { Converter = new FuncValueConverter<int, bool>(i => i == 2) });
        var weekdaysLabel = CreateFieldLabel("Scheduled_Weekdays");
        // The Name set here and the key passed to Register are the same string, so a lookup by
        // that name finds this label in the page's scope.
        weekdaysLabel.Name = "WeekdaysLabel";
        nameScope.Register("WeekdaysLabel", weekdaysLabel);
        weekdaysField.Children.Add(weekdaysLabel);

        var weekdays = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each check box binds to its own Dialog* day flag. Every margin except Sunday's leaves 12
        // units on the right, so the last box has no trailing gap.
        weekdays.Children.Add(CreateWeekdayCheckBox("Scheduled_Mon", "DialogMonday", new Thickness(0, 0, 12, 0)));
        weekdays.Children.Add(CreateWeekdayCheckBox("Scheduled_Tue", "DialogTuesday", new Thickness(0, 0, 12, 0)));
        weekdays.Children.Add(CreateWeekdayCheckBox("Scheduled_Wed", "DialogWednesday", new Thickness(0, 0, 12, 0)));
        weekdays.Children.Add(CreateWeekdayCheckBox("Scheduled_Thu", "DialogThursday", new Thickness(0, 0, 12, 0)));
        weekdays.Children.Add(CreateWeekdayCheckBox("Scheduled_Fri", "DialogFriday", new Thickness(0, 0, 12, 0)));
        weekdays.Children.Add(CreateWeekdayCheckBox("Scheduled_Sat", "DialogSaturday", new Thickness(0, 0, 12, 0)));
        weekdays.Children.Add(CreateWeekdayCheckBox("Scheduled_Sun", "DialogSunday", new Thickness(0)));
        weekdaysField.Children.Add(weekdays);
        form.Children.Add(weekdaysField);

        // Day of month
        var dayOfMonthField = new StackPanel { Spacing = 4 };
        // Shown for monthly tasks only (frequency index 3).
        dayOfMonthField.Bind(Visual.IsVisibleProperty, new Binding("DialogFrequencyIndex") { Converter = new FuncValueConverter<int, bool>(i => i == 3) });
        var dayOfMonthLabel = CreateFieldLabel("Scheduled_DayOfMonth");
        dayOfMonthLabel.Name = "DayOfMonthLabel";
        nameScope.Register("DayOfMonthLabel", dayOfMonthLabel);
        dayOfMonthField.Children.Add(dayOfMonthLabel);
        var dayOfMonthBox = new NumericUpDown();
        dayOfMonthBox.Bind(NumericUpDown.ValueProperty, new Binding("DialogDayOfMonth"));
        // Minimum 1 and Maximum 31 bound the day number the control accepts.
        dayOfMonthBox.Minimum = 1;
        dayOfMonthBox.Maximum = 31;
        dayOfMonthBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        dayOfMonthField.Children.Add(dayOfMonthBox);
        form.Children.Add(dayOfMonthField);

        // Start date
        var startDateField = new StackPanel { Spacing = 4 };
        startDateField.Children.Add(CreateFieldLabel("Scheduled_StartDate"));
        var startDatePicker = new CalendarDatePicker();
        // SelectedDate is a nullable DateTime, so DialogStartDate receives null when the picker
        // has no date.
        startDatePicker.Bind(CalendarDatePicker.SelectedDateProperty, new Binding("DialogStartDate") { Mode = BindingMode.TwoWay });
        startDatePicker.HorizontalAlignment = HorizontalAlignment.Stretch;
        startDateField.Children.Add(startDatePicker);
        form.Children.Add(startDateField);

        // Notification
        var notificationField = new StackPanel { Spacing = 4 };
        notificationField.Children.Add(CreateFieldLabel("Scheduled_Notification"));
        var notificationBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        notificationBox.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("DialogNotificationIndex") { Mode = BindingMode.TwoWay });
        // Index 0 means in-app, 1 e-mail and 2 both. The e-mail field below appears for any index
        // above 0: index 2 shows it, and index 0 hides it.
        notificationBox.Items.Add(CreateResourceComboBoxItem("Scheduled_NotifInApp"));
        notificationBox.Items.Add(CreateResourceComboBoxItem("Scheduled_NotifEmail"));
        notificationBox.Items.Add(CreateResourceComboBoxItem("Scheduled_NotifBoth"));
        notificationField.Children.Add(notificationBox);
        form.Children.Add(notificationField);

        // Notification e-mail
        var emailField = new StackPanel { Spacing = 4 };
        emailField.Bind(Visual.IsVisibleProperty, new Binding("DialogNotificationIndex") { Converter = new FuncValueConverter<int, bool>(i => i > 0) });
        var emailLabel = CreateFieldLabel("Scheduled_NotifEmailLabel");
        emailLabel.Name = "NotificationEmailLabel";
        nameScope.Register("NotificationEmailLabel", emailLabel);
        emailField.Children.Add(emailLabel);
        var emailBox = new TextBox();
        emailBox.Bind(TextBox.TextProperty, new Binding("DialogNotificationEmail") { Mode = BindingMode.TwoWay });
        emailBox.Watermark = "email@example.com";
        emailField.Children.Add(emailBox);
        form.Children.Add(emailField);

        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("DialogError"));
        // IsNotNullOrEmpty hides the error line while DialogError is null or empty, so the form
        // takes no extra space until there is a message.
        errorText.Bind(Visual.IsVisibleProperty, new Binding("DialogError") { Converter = StringConverters.IsNotNullOrEmpty });
        BindResource(errorText, TextBlock.ForegroundProperty, "StatusDanger");
        form.Children.Add(errorText);

        // Dialog buttons
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Cancel and Save only bind to commands, so closing and saving are left to whatever those
        // commands do in the view model.
        buttons.Children.Add(CreateTextButton("SyneniaSecondary", "Common_Cancel", "CloseDialogCommand"));
        buttons.Children.Add(CreateTextButton("SyneniaPrimary", "Common_Save", "SaveScheduledChatCommand"));
        form.Children.Add(buttons);

        // The form sits in a ScrollViewer inside a card capped at 720 by 820. When the weekday or
        // e-mail fields appear and the form grows past that cap, it scrolls.
        var dialogCard = new Border
        {
            MinWidth = 560,
            MinHeight = 600,
            MaxWidth = 720,
            MaxHeight = 820,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(30),
            Margin = new Thickness(30),
            Child = new ScrollViewer { Content = form }
        };
        dialogCard.Classes.Add("SyneniaCard");

        var overlay = new Border
        {
            Background = Brush.Parse(DialogOverlayBrush),
            Child = dialogCard
        };
        // Spanning all three root rows lets the tinted overlay cover the header, cards and
        // content. Because it is added after them, it draws on top and its background takes
        // pointer input meant for the page behind.
        Grid.SetRowSpan(overlay, 3);
        overlay.Bind(Visual.IsVisibleProperty, new Binding("IsDialogOpen"));
        return overlay;
    }

    /// <summary>
    /// Builds the history overlay: a title from resources, a subtitle bound to
    /// ExecutionHistoryTitle, the Executions list and a Close button. It mirrors the edit overlay's
    /// structure but is toggled by IsExecutionHistoryOpen. If both flags were true, this overlay,
    /// added later, would draw on top.
    /// </summary>
    private Control BuildExecutionHistoryDialog()
    {
        // The middle star row gives the scroller the height left after the header and button, so
        // the Close button stays in view however long the history is.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var header = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 16)
        };
        Grid.SetRow(header, 0);

        var historyTitle = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold };
        BindResource(historyTitle, TextBlock.ForegroundProperty, "TextPrimary");
        BindResource(historyTitle, TextBlock.TextProperty, "Scheduled_History");
        header.Children.Add(historyTitle);

        var historySubtitle = new TextBlock { FontSize = 14 };
        historySubtitle.Bind(TextBlock.TextProperty, new Binding("ExecutionHistoryTitle"));
        BindResource(historySubtitle, TextBlock.ForegroundProperty, "TextSecondary");
        header.Children.Add(historySubtitle);

        layout.Children.Add(header);

        var executions = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildExecutionItem())
        };
        executions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Executions"));

        var executionsScroller = new ScrollViewer { Content = executions };
        Grid.SetRow(executionsScroller, 1);
        layout.Children.Add(executionsScroller);

        var closeButton = CreateTextButton("SyneniaSecondary", "Common_Close", "CloseExecutionHistoryCommand");
        Grid.SetRow(closeButton, 2);
        closeButton.HorizontalAlignment = HorizontalAlignment.Right;
        closeButton.Margin = new Thickness(0, 16, 0, 0);
        layout.Children.Add(closeButton);

        var dialogCard = new Border
        {
            MinWidth = 640,
            MinHeight = 440,
            MaxWidth = 820,
            MaxHeight = 640,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(30),
            Margin = new Thickness(30),
            Child = layout
        };
        dialogCard.Classes.Add("SyneniaCard");

        var overlay = new Border
        {
            Background = Brush.Parse(DialogOverlayBrush),
            Child = dialogCard
        };
        Grid.SetRowSpan(overlay, 3);
        overlay.Bind(Visual.IsVisibleProperty, new Binding("IsExecutionHistoryOpen"));
        return overlay;
    }

    /// <summary>
    /// Binds through DynamicResourceExtension rather than a one-time lookup, so the value is found
    /// from the target's place in the tree and changes when that resource is replaced. Most texts,
    /// brushes and labels on this page go through here.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, new DynamicResourceExtension(resourceKey));
    }

    /// <summary>
    /// styleClass is optional: passing null adds no class, as the summary card titles do, while the
    /// header passes "PageTitle" and "PageSubtitle".
    /// </summary>
    private static TextBlock CreateResourceText(string textKey, string? styleClass = null)
    {
        var textBlock = new TextBlock();
        if (styleClass != null)
            textBlock.Classes.Add(styleClass);
        BindResource(textBlock, TextBlock.TextProperty, textKey);
        return textBlock;
    }

    /// <summary>
    /// Shared look for every form field label: 13-point semi-bold text in the secondary text brush.
    /// </summary>
    private static TextBlock CreateFieldLabel(string textKey)
    {
        var label = CreateResourceText(textKey);
        label.FontSize = 13;
        label.FontWeight = FontWeight.SemiBold;
        BindResource(label, TextBlock.ForegroundProperty, "TextSecondary");
        return label;
    }

    private static ComboBoxItem CreateResourceComboBoxItem(string contentKey)
    {
        var item = new ComboBoxItem();
        BindResource(item, ContentControl.ContentProperty, contentKey);
        return item;
    }

    /// <summary>
    /// The day name comes from resources, and the checked state binds to isCheckedPath on the
    /// DataContext.
    /// </summary>
    private static CheckBox CreateWeekdayCheckBox(string contentKey, string isCheckedPath, Thickness margin)
    {
        var checkBox = new CheckBox { Margin = margin };
        BindResource(checkBox, ContentControl.ContentProperty, contentKey);
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath));
        return checkBox;
    }

    /// <summary>
    /// The content is a resource string and the command is bound by path, so the command's own
    /// state drives the button.
    /// </summary>
    private static Button CreateTextButton(string styleClass, string contentKey, string commandPath)
    {
        var button = new Button();
        button.Classes.Add(styleClass);
        BindResource(button, ContentControl.ContentProperty, contentKey);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// The content is a 16-unit icon followed by the resource text, laid out horizontally with 8
    /// units between them.
    /// </summary>
    private static Button CreateIconButton(string styleClass, string commandPath, MaterialIconKind icon, string textKey)
    {
        var label = CreateResourceText(textKey);
        label.VerticalAlignment = VerticalAlignment.Center;

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new MaterialIcon { Kind = icon, Width = 16, Height = 16 });
        content.Children.Add(label);

        var button = new Button { Content = content };
        button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Forwards horizontal mouse wheel movement to a ScrollViewer that is a
    /// direct child of the page's root panel, clamped to its scrollable range.
    /// </summary>
    private void OnUrlListWheel(object? sender, global::Avalonia.Input.PointerWheelEventArgs e)
    {
        // Acts only when the page content is a panel; the first ScrollViewer among that panel's
        // direct children is the one that moves.
        if (Content is not Panel panel)
            return;

        var scrollViewer = panel.Children.OfType<ScrollViewer>().FirstOrDefault();
        if (scrollViewer is null)
            return;

        var deltaX = e.Delta.X;
        // A horizontal delta under 0.1 either way is ignored and the event is left unhandled, so
        // purely vertical wheel movement keeps its normal handling.
        if (Math.Abs(deltaX) < 0.1)
            return;

        // Get current horizontal offset, adjust it, clamp to valid range, then apply
        var newX = scrollViewer.Offset.X - deltaX;
        // For example, an offset of 100 and a delta of 30 give 70. With an extent of 1000 and a
        // viewport of 400, the range is 0 to 600. Content narrower than the viewport gives a
        // maximum of 0, which pins the offset there.
        var maxX = Math.Max(0, scrollViewer.Extent.Width - scrollViewer.Viewport.Width);
        newX = Math.Clamp(newX, 0, maxX);

        // Y is kept, so only the horizontal position changes; marking the event handled stops it
        // from being handled again further along.
        scrollViewer.Offset = new global::Avalonia.Vector(newX, scrollViewer.Offset.Y);
        e.Handled = true;
    }
}
