/*
 * Builds the whole BMD page in code: a three-row grid holding a header, a notice banner and a
 * connections area, with four modal dialogs layered over it. Every control is wired through
 * string-path bindings and command bindings that resolve against the page's inherited DataContext,
 * so the view keeps no state of its own. Whether a dialog is open, whether something is loading
 * and what error is shown all follow view-model properties such as IsCreateDialogOpen, IsLoading
 * or ErrorMessage. Each dialog is a centred card built by DialogCard and wrapped by Overlay, whose
 * visibility is one boolean path. Field, FieldLabel, DialogTitle and IconLabel keep labels, titles
 * and icon buttons consistent, and theme colours come from dynamic resources while the error and
 * overlay colours are fixed static brushes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Synenia.App.Core.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>
/// BMD Web dashboard page: connection list plus the create, click-path
/// configuration, sync-history and extract dialogs.
/// </summary>
public partial class BmdPage : UserControl
{
    /// <summary>
    /// An immutable brush can be shared by every control that uses it, so one static instance
    /// serves all error texts and borders on the page; unlike the DynamicResource colours, these do
    /// not change with the theme.
    /// </summary>
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(Color.Parse("#FF5555"));
    /// <summary>
    /// Same red as ErrorBrush but with alpha 0x22 (34 of 255, about 13 % opacity), giving a faint
    /// tint behind error text without hiding what is underneath.
    /// </summary>
    private static readonly IBrush ErrorBackgroundBrush = new ImmutableSolidColorBrush(Color.Parse("#22FF5555"));
    /// <summary>
    /// Black at alpha 0x80 (128 of 255, about half opacity); Overlay paints it across the whole
    /// page to dim everything behind an open dialog.
    /// </summary>
    private static readonly IBrush OverlayBrush = new ImmutableSolidColorBrush(Color.Parse("#80000000"));

    /// <summary>
    /// Loads the page's markup; the code-built tree is attached separately by Populate.
    /// </summary>
    public BmdPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Replaces page.Content in one assignment, so any content the markup set is discarded. Order
    /// matters: children later in the collection are drawn above earlier ones, so listing the four
    /// dialogs last puts them on top of the header and the list. The dialogs set no Grid.Row, so
    /// they start at row 0, and Overlay's RowSpan of 3 makes them cover all three rows.
    /// </summary>
    private static void Populate(BmdPage page)
    {
        // The header and notice rows size to their content, and the connections area takes the
        // remaining height (*), so its ScrollViewer is what scrolls once the cards outgrow the
        // window.
        page.Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Children =
            {
                Header(),
                KeychainNotice(),
                ConnectionsArea(),
                CreateConnectionDialog(),
                ConfigDialog(),
                HistoryDialog(),
                ExtractDialog(),
            },
        };
    }

    /// <summary>
    /// The grid has no column definitions, so the title stack and the button row share one cell;
    /// the buttons are right-aligned and vertically centred, which places them at the right edge of
    /// the same area. The bottom padding is 0 because the next row's top margin provides the gap.
    /// </summary>
    private static Border Header() => new Border
    {
        [Grid.RowProperty] = 0,
        Padding = new Thickness(30, 20, 30, 0),
        Child = new Grid
        {
            Children =
            {
                new StackPanel
                {
                    // PageTitle and PageSubtitle are style classes, so the font and colour of
                    // these two lines come from whatever styles match those class names.
                    Children =
                    {
                        new TextBlock { Classes = { "PageTitle" }, Text = "BMD Integration" },
                        new TextBlock
                        {
                            Classes = { "PageSubtitle" },
                            Text = "Connect to BMD Web tenants and pull CRM / WWS data via the local synenia CLI.",
                        },
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 8,
                    Children =
                    {
                        new Button
                        {
                            // Both header buttons bind only a command and no IsEnabled, so whether
                            // they can be clicked follows each command's CanExecute, as Avalonia's
                            // Button does for a bound Command.
                            Classes = { "SyneniaSecondary" },
                            [!Button.CommandProperty] = new Binding("RefreshCommand"),
                            Content = IconLabel(MaterialIconKind.Refresh, 16, 8, "Refresh"),
                        },
                        new Button
                        {
                            Classes = { "SyneniaPrimary" },
                            [!Button.CommandProperty] = new Binding("OpenCreateDialogCommand"),
                            Content = IconLabel(MaterialIconKind.Plus, 16, 8, "New connection"),
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// A fixed informational banner in row 1 that binds no data, only the theme resources
    /// AccentBlueSubtle, AccentBlue and TextSecondary; DynamicResourceExtension looks these up
    /// again when the resources change, so the banner follows theme switches.
    /// </summary>
    private static Border KeychainNotice() => new Border
    {
        [Grid.RowProperty] = 1,
        Margin = new Thickness(30, 16, 30, 0),
        Padding = new Thickness(16),
        CornerRadius = new CornerRadius(8),
        [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentBlueSubtle"),
        [!Border.BorderBrushProperty] = new DynamicResourceExtension("AccentBlue"),
        BorderThickness = new Thickness(1),
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                new MaterialIcon
                {
                    // A fixed 20×20 icon, vertically centred against the two-line text stack next
                    // to it.
                    Kind = MaterialIconKind.ShieldKey,
                    Width = 20,
                    Height = 20,
                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Passwords live in your OS keychain",
                            FontWeight = FontWeight.SemiBold,
                            FontSize = 13,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
                        },
                        new TextBlock
                        {
                            Text = "Connection metadata is stored per workspace. Extractions run headless via Playwright.",
                            FontSize = 12,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// This grid has no row or column definitions, so all four children share one cell and are
    /// drawn on top of each other. Bindings decide which ones show: the loading panel while
    /// IsLoading is true, the error banner while ErrorMessage is non-empty, the empty-state card
    /// when Connections.Count is 0 (the "!" converts the count to a boolean and negates it, so 0
    /// gives true), and the list when the count is above 0 (for example 3 converts to true). The
    /// list's item template ignores its arguments and builds a new card for each connection, and
    /// each card gets its connection as DataContext.
    /// </summary>
    private static Grid ConnectionsArea() => new Grid
    {
        [Grid.RowProperty] = 2,
        Margin = new Thickness(30, 16, 30, 30),
        Children =
        {
            new StackPanel
            {
                // The loading panel is centred in the shared cell and tied only to IsLoading, so
                // its visibility is independent of the error banner and the empty-state card.
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                Children =
                {
                    new MaterialIcon
                    {
                        Kind = MaterialIconKind.Loading,
                        Width = 48,
                        Height = 48,
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "Loading…",
                        FontSize = 14,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 8, 0, 0),
                    },
                },
            },
            new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(6),
                Background = ErrorBackgroundBrush,
                BorderBrush = ErrorBrush,
                BorderThickness = new Thickness(1),
                [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                    Foreground = ErrorBrush,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
            new Border
            {
                Classes = { "SyneniaCard" },
                Padding = new Thickness(40),
                [!Visual.IsVisibleProperty] = new Binding("!Connections.Count"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 16,
                    Children =
                    {
                        new Border
                        {
                            // A 64×64 badge with a corner radius of 32, half its size, so it
                            // renders as a circle; the 32×32 icon is centred inside it.
                            Width = 64,
                            Height = 64,
                            CornerRadius = new CornerRadius(32),
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentBlueSubtle"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = new MaterialIcon
                            {
                                Kind = MaterialIconKind.Connection,
                                Width = 32,
                                Height = 32,
                                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        },
                        new TextBlock
                        {
                            Text = "No BMD connections yet",
                            FontSize = 16,
                            FontWeight = FontWeight.SemiBold,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                        },
                        new TextBlock
                        {
                            Text = "Add a BMD Web tenant to pull customers, suppliers, projects and articles into your workspace.",
                            FontSize = 13,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 440,
                            TextAlignment = TextAlignment.Center,
                        },
                        new Button
                        {
                            Classes = { "SyneniaPrimary" },
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!Button.CommandProperty] = new Binding("OpenCreateDialogCommand"),
                            Margin = new Thickness(0, 8, 0, 0),
                            Content = IconLabel(MaterialIconKind.Plus, 16, 8, "Add first connection"),
                        },
                    },
                },
            },
            new ScrollViewer
            {
                [!Visual.IsVisibleProperty] = new Binding("Connections.Count"),
                Content = new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Connections"),
                    ItemsPanel = new FuncTemplate<Panel>(() => BuildConnectionsPanel()),
                    ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildConnectionCard()),
                },
            },
        },
    };

    /// <summary>
    /// The create dialog is 480 wide and passes a null max height, so it grows to fit its fields.
    /// TextBox.Text binds two-way by default, so whatever is typed flows straight into the Create*
    /// view-model properties. The password box only masks the displayed characters with '•'; the
    /// bound CreatePassword property receives the plain text. The error line below binds the same
    /// ErrorMessage as the page banner, so while this dialog is open an error is visible both here
    /// and on the page behind it, and only while it is non-empty.
    /// </summary>
    private static Border CreateConnectionDialog() => Overlay("IsCreateDialogOpen", DialogCard(480, null, new StackPanel
    {
        Spacing = 14,
        Children =
        {
            new TextBlock { Text = "New BMD connection", FontSize = 18, FontWeight = FontWeight.SemiBold },
            Field("Name", new TextBox
            {
                [!TextBox.TextProperty] = new Binding("CreateName"),
                Watermark = "ACME Mandant",
            }),
            Field("BMD URL", new TextBox
            {
                [!TextBox.TextProperty] = new Binding("CreateBaseUrl"),
                Watermark = "https://asp.bmd.at/bmdweb2_XXXXXX/",
            }),
            Field("Username", new TextBox
            {
                [!TextBox.TextProperty] = new Binding("CreateUsername"),
                Watermark = "m.mustermann",
            }),
            Field("Password (stored in OS keychain)", new TextBox
            {
                [!TextBox.TextProperty] = new Binding("CreatePassword"),
                PasswordChar = '•',
            }),
            Field("Mandanten-Nr (optional)", new TextBox
            {
                [!TextBox.TextProperty] = new Binding("CreateMandantNr"),
                Watermark = "000000",
            }),
            new CheckBox
            {
                Content = "Create as inactive",
                [!ToggleButton.IsCheckedProperty] = new Binding("CreateInactive"),
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                Foreground = ErrorBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            },
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    new Button
                    {
                        // Cancel closes the dialog through its command. Create is also disabled
                        // while IsSaving is true, through the negated binding, so a save that is
                        // still running cannot be started a second time from this button.
                        Classes = { "SyneniaSecondary" },
                        Content = "Cancel",
                        [!Button.CommandProperty] = new Binding("CloseCreateDialogCommand"),
                    },
                    new Button
                    {
                        Classes = { "SyneniaPrimary" },
                        Content = "Create",
                        [!Button.CommandProperty] = new Binding("SaveCreateCommand"),
                        [!InputElement.IsEnabledProperty] = new Binding("!IsSaving"),
                    },
                },
            },
        },
    }));

    /// <summary>
    /// The click-path dialog is 720 wide and capped at 640 high. Its five rows are the title, the
    /// hint, the scrolling editor list (*), the error line and the buttons; only the * row can
    /// shrink, so when the cap is reached the editors scroll while the title, error and buttons
    /// stay in view. Horizontal scrolling is disabled, so the ScrollViewer gives its content the
    /// viewport width and long text wraps instead of widening the dialog.
    /// </summary>
    private static Border ConfigDialog() => Overlay("IsConfigDialogOpen", DialogCard(720, 640, new Grid
    {
        RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto"),
        Children =
        {
            DialogTitle("Click paths — ", "ConfigTargetConnection.Name", 0),
            new TextBlock
            {
                [Grid.RowProperty] = 1,
                Margin = new Thickness(0, 4, 0, 12),
                FontSize = 12,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                TextWrapping = TextWrapping.Wrap,
                Text = "Leave a field empty to fall back to the default. For list fields, separate values with commas.",
            },
            new ScrollViewer
            {
                [Grid.RowProperty] = 2,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Spacing = 18,
                    Children =
                    {
                        new TextBlock
                        {
                            // The loading text is shown only while IsLoadingConfig is true. It
                            // sits in the same stack as the extractor list, so the list stays in
                            // place below it. The extractor list uses a FuncDataTemplate typed to
                            // BmdExtractorEditor, which matches items of that type and gives each
                            // editor its item as DataContext.
                            HorizontalAlignment = HorizontalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                            Text = "Loading…",
                            [!Visual.IsVisibleProperty] = new Binding("IsLoadingConfig"),
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("ConfigExtractors"),
                            ItemTemplate = new FuncDataTemplate<BmdExtractorEditor>((_, _) => BuildExtractorEditor()),
                        },
                        new Border
                        {
                            Classes = { "SyneniaCard" },
                            Padding = new Thickness(16),
                            Child = new StackPanel
                            {
                                Spacing = 10,
                                Children =
                                {
                                    new Grid
                                    {
                                        // This grid also has no columns, so the alias title stack
                                        // and the Add button overlap in one cell, with the button
                                        // right-aligned.
                                        Children =
                                        {
                                            new StackPanel
                                            {
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        // The alias rows below come from ConfigAliases and
                                                        // are built by a template typed to BmdAliasEditor.
                                                        // The Add button uses a smaller IconLabel (14 px
                                                        // icon, 6 px gap, 12 pt text) than the page header
                                                        // buttons, to match this card's compact heading.
                                                        Text = "Column aliases",
                                                        FontWeight = FontWeight.SemiBold,
                                                        FontSize = 14,
                                                    },
                                                    new TextBlock
                                                    {
                                                        Text = "Map BMD column headers to normalised keys (e.g. Firma → company).",
                                                        FontSize = 11,
                                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                                                        TextWrapping = TextWrapping.Wrap,
                                                    },
                                                },
                                            },
                                            new Button
                                            {
                                                Classes = { "SyneniaSecondary" },
                                                HorizontalAlignment = HorizontalAlignment.Right,
                                                [!Button.CommandProperty] = new Binding("AddAliasCommand"),
                                                Content = IconLabel(MaterialIconKind.Plus, 14, 6, "Add", 12),
                                            },
                                        },
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("ConfigAliases"),
                                        ItemTemplate = new FuncDataTemplate<BmdAliasEditor>((_, _) => BuildAliasEditor()),
                                    },
                                },
                            },
                        },
                    },
                },
            },
            new TextBlock
            {
                [Grid.RowProperty] = 3,
                [!TextBlock.TextProperty] = new Binding("ConfigError"),
                Foreground = ErrorBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                [!Visual.IsVisibleProperty] = new Binding("ConfigError") { Converter = StringConverters.IsNotNullOrEmpty },
            },
            new StackPanel
            {
                [Grid.RowProperty] = 4,
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Thickness(0, 12, 0, 0),
                Children =
                {
                    new Button
                    {
                        // Save is disabled while IsSavingConfig is true. Errors in this dialog use
                        // ConfigError, which is separate from the page-level ErrorMessage, so they
                        // appear only inside this dialog.
                        Classes = { "SyneniaSecondary" },
                        Content = "Cancel",
                        [!Button.CommandProperty] = new Binding("CloseConfigDialogCommand"),
                    },
                    new Button
                    {
                        Classes = { "SyneniaPrimary" },
                        Content = "Save",
                        [!Button.CommandProperty] = new Binding("SaveConfigCommand"),
                        [!InputElement.IsEnabledProperty] = new Binding("!IsSavingConfig"),
                    },
                },
            },
        },
    }));

    /// <summary>
    /// The history dialog is 760 wide and capped at 600 high, with rows for the title, the note,
    /// the content cell (*) and the Close button. Worked widths: the fixed columns add up to
    /// 50+80+110+80+160+90 = 570 px. The card is 760 wide with 24 px padding on each side, which
    /// leaves 712, so the star-sized Error column gets about 142 px before borders and scrollbars.
    /// </summary>
    private static Border HistoryDialog() => Overlay("IsHistoryDialogOpen", DialogCard(760, 600, new Grid
    {
        RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
        Children =
        {
            DialogTitle("Sync history — ", "HistoryTargetConnection.Name", 0),
            new TextBlock
            {
                [Grid.RowProperty] = 1,
                Margin = new Thickness(0, 4, 0, 12),
                FontSize = 12,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                Text = "Latest 50 extract runs recorded by the CLI.",
            },
            new Grid
            {
                [Grid.RowProperty] = 2,
                Children =
                {
                    new TextBlock
                    {
                        // Four views share the content cell, each with its own visibility binding:
                        // the loading text on IsLoadingHistory, the error text on a non-empty
                        // HistoryError, the empty message on a HistoryLogs.Count of 0 (negated),
                        // and the read-only DataGrid on a count above 0. The bindings do not
                        // depend on each other, so, for example, the error text and the empty
                        // message show together when HistoryError is set and HistoryLogs is empty.
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.IsVisibleProperty] = new Binding("IsLoadingHistory"),
                        Text = "Loading…",
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                    },
                    new TextBlock
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = ErrorBrush,
                        TextWrapping = TextWrapping.Wrap,
                        [!Visual.IsVisibleProperty] = new Binding("HistoryError") { Converter = StringConverters.IsNotNullOrEmpty },
                        [!TextBlock.TextProperty] = new Binding("HistoryError"),
                    },
                    new TextBlock
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                        Text = "No sync runs recorded yet.",
                        [!Visual.IsVisibleProperty] = new Binding("!HistoryLogs.Count"),
                    },
                    new DataGrid
                    {
                        [!DataGrid.ItemsSourceProperty] = new Binding("HistoryLogs"),
                        IsReadOnly = true,
                        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                        CanUserResizeColumns = true,
                        HeadersVisibility = DataGridHeadersVisibility.Column,
                        [!Visual.IsVisibleProperty] = new Binding("HistoryLogs.Count"),
                        Columns =
                        {
                            new DataGridTextColumn { Header = "ID", Binding = new Binding("Id"), Width = new DataGridLength(50) },
                            new DataGridTextColumn { Header = "Module", Binding = new Binding("Module"), Width = new DataGridLength(80) },
                            new DataGridTextColumn { Header = "Entity", Binding = new Binding("EntityType"), Width = new DataGridLength(110) },
                            new DataGridTextColumn { Header = "Status", Binding = new Binding("Status"), Width = new DataGridLength(80) },
                            new DataGridTextColumn { Header = "Started", Binding = new Binding("StartedAt"), Width = new DataGridLength(160) },
                            new DataGridTextColumn
                            {
                                Header = "OK / Total",
                                Binding = new Binding("ItemsOk") { StringFormat = "{0}" },
                                Width = new DataGridLength(90),
                            },
                            new DataGridTextColumn
                            {
                                Header = "Error",
                                Binding = new Binding("ErrorMessage"),
                                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                            },
                        },
                    },
                },
            },
            new StackPanel
            {
                [Grid.RowProperty] = 3,
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Thickness(0, 12, 0, 0),
                Children =
                {
                    new Button
                    {
                        // The dialog only displays data, so it has a single Close button and no
                        // save action.
                        Classes = { "SyneniaSecondary" },
                        Content = "Close",
                        [!Button.CommandProperty] = new Binding("CloseHistoryDialogCommand"),
                    },
                },
            },
        },
    }));

    /// <summary>
    /// The extract dialog passes a null row to DialogTitle because its parent is a StackPanel. The
    /// Target list is assigned directly from the static BmdViewModel.ExtractTargets rather than
    /// bound, so it is read once when the dialog is built. The chosen item is written to
    /// ExtractTarget, because SelectedItem binds two-way by default. The Kind panel, with its two
    /// fixed choices, shows only while ExtractKindVisible is true.
    /// </summary>
    private static Border ExtractDialog() => Overlay("IsExtractDialogOpen", DialogCard(480, null, new StackPanel
    {
        Spacing = 14,
        Children =
        {
            DialogTitle("Extract from ", "ExtractTargetConnection.Name", null),
            Field("Target", new ComboBox
            {
                ItemsSource = BmdViewModel.ExtractTargets,
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("ExtractTarget"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            }),
            new StackPanel
            {
                Spacing = 4,
                [!Visual.IsVisibleProperty] = new Binding("ExtractKindVisible"),
                Children =
                {
                    FieldLabel("Kind (CRM customers only)"),
                    new ComboBox
                    {
                        [!SelectingItemsControl.SelectedItemProperty] = new Binding("ExtractKind"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        ItemsSource = new[] { "Kunden", "Interessenten" },
                    },
                },
            },
            new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                Children =
                {
                    new StackPanel
                    {
                        // The three columns "*,12,*" give two equal halves with an empty 12-pixel
                        // gutter column between them; Limit sits in column 0 and Search in column
                        // 2. The NumericUpDown keeps values within 1 to 10000 and steps by 10, so
                        // starting at 1 the spinner gives 11, then 21, and a typed 20000 is
                        // brought down to 10000. FormatString "0" shows whole numbers only.
                        [Grid.ColumnProperty] = 0,
                        Spacing = 4,
                        Children =
                        {
                            FieldLabel("Limit"),
                            new NumericUpDown
                            {
                                [!NumericUpDown.ValueProperty] = new Binding("ExtractLimit"),
                                Minimum = 1,
                                Maximum = 10000,
                                Increment = 10,
                                FormatString = "0",
                            },
                        },
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Spacing = 4,
                        Children =
                        {
                            FieldLabel("Search (optional)"),
                            new TextBox
                            {
                                [!TextBox.TextProperty] = new Binding("ExtractQuery"),
                                Watermark = "Typed into BMD 'Suche'",
                            },
                        },
                    },
                },
            },
            new CheckBox
            {
                Content = "Run browser headless",
                [!ToggleButton.IsCheckedProperty] = new Binding("ExtractHeadless"),
            },
            new Border
            {
                [!Visual.IsVisibleProperty] = new Binding("IsExtracting"),
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentBlueSubtle"),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new ProgressBar { IsIndeterminate = true, MinHeight = 4 },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ExtractStatusText"),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },
            },
            new Border
            {
                [!Visual.IsVisibleProperty] = new Binding("ExtractResultMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentBlueSubtle"),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ExtractResultMessage"),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                },
            },
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Children =
                {
                    new Button
                    {
                        // While IsExtracting is true, the progress panel above shows an
                        // indeterminate bar with ExtractStatusText, and Run extract is disabled by
                        // the negated binding; the result panel appears once ExtractResultMessage
                        // is non-empty. Close has no IsEnabled binding, so it is not tied to
                        // IsExtracting.
                        Classes = { "SyneniaSecondary" },
                        Content = "Close",
                        [!Button.CommandProperty] = new Binding("CloseExtractDialogCommand"),
                    },
                    new Button
                    {
                        Classes = { "SyneniaPrimary" },
                        Content = "Run extract",
                        [!Button.CommandProperty] = new Binding("RunExtractCommand"),
                        [!InputElement.IsEnabledProperty] = new Binding("!IsExtracting"),
                    },
                },
            },
        },
    }));

    /// <summary>
    /// RowSpan 3 together with the default row 0 makes the overlay cover all three page rows.
    /// Setting a Background makes the Border hit-testable, so clicks on the dimmed area land on the
    /// overlay instead of the controls beneath it. The overlay has no input handler, so clicking
    /// outside the card does not close the dialog. visibilityPath must name a boolean view-model
    /// property.
    /// </summary>
    private static Border Overlay(string visibilityPath, Control content) => new Border
    {
        [Grid.RowSpanProperty] = 3,
        Background = OverlayBrush,
        [!Visual.IsVisibleProperty] = new Binding(visibilityPath),
        Child = content,
    };

    /// <summary>
    /// The card has a fixed width and is centred in the overlay. A null maxHeight becomes
    /// PositiveInfinity, which means no cap: the create dialog (480, null) grows with its content,
    /// while the config dialog (720, 640) stops at 640 and relies on its star row. With 24 px
    /// padding on each side, the content width is width − 48, for example 432 for a 480-wide card.
    /// </summary>
    private static Border DialogCard(double width, double? maxHeight, Control content) => new Border
    {
        Classes = { "SyneniaCard" },
        Width = width,
        MaxHeight = maxHeight ?? double.PositiveInfinity,
        Padding = new Thickness(24),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Child = content,
    };

    /// <summary>
    /// The title is made of three inlines: the fixed prefix, a literal " " string and a Run bound
    /// to namePath. FallbackValue "" gives the name part a blank value when the path cannot be
    /// resolved, such as when the target connection is null, so only the prefix shows.
    /// </summary>
    private static TextBlock DialogTitle(string prefix, string namePath, int? row)
    {
        var title = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Inlines = new InlineCollection
            {
                new Run(prefix),
                " ",
                new Run { [!Run.TextProperty] = new Binding(namePath) { FallbackValue = "" } },
            },
        };
        // A null row leaves Grid.Row unset; the grid-based dialogs pass 0, and the extract dialog,
        // whose parent is a StackPanel, passes null.
        if (row is { } gridRow)
            Grid.SetRow(title, gridRow);
        return title;
    }

    /// <summary>
    /// Puts the label above the given input with a 4 px gap. The input is added as it is, so the
    /// caller keeps its own bindings, watermark and other settings.
    /// </summary>
    private static StackPanel Field(string label, Control input) => new StackPanel
    {
        Spacing = 4,
        Children = { FieldLabel(label), input },
    };

    /// <summary>
    /// Gives every field label 12 pt text in the theme's secondary colour. It is used on its own
    /// where the surrounding stack needs settings that Field does not apply, such as the Kind
    /// panel's IsVisible binding or the Grid.Column of the Limit and Search stacks.
    /// </summary>
    private static TextBlock FieldLabel(string text) => new TextBlock
    {
        Text = text,
        FontSize = 12,
        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
    };

    /// <summary>
    /// Lays out an icon and text horizontally. iconSize sets both the width and the height of the
    /// icon, spacing sets the gap between icon and text, and fontSize is optional.
    /// </summary>
    private static StackPanel IconLabel(MaterialIconKind kind, double iconSize, double spacing, string text, double? fontSize = null)
    {
        // The text is vertically centred so it lines up with the icon when its line height differs
        // from iconSize.
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        // A null fontSize leaves FontSize unset, so the text takes the font size from its
        // surroundings; of the four calls here, only the alias Add button passes one (12).
        if (fontSize is { } size)
            label.FontSize = size;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
            Children =
            {
                new MaterialIcon { Kind = kind, Width = iconSize, Height = iconSize },
                label,
            },
        };
    }
}
