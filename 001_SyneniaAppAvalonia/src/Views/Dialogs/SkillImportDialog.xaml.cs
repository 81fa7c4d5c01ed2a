/*
 * Builds the whole import dialog in code rather than markup. The constructor calls
 * InitializeLayout, which sets a four-row grid as the window content: caption strip, header, tab
 * control and bottom bar. Each tab and each repeated piece comes from a static builder that
 * returns a control already tagged with its Grid row, so the row numbers passed in must match the
 * RowDefinitions of the grid the control lands in. Controls reach the view model only through
 * string binding paths resolved against DataContext at runtime, so renaming a view model property
 * breaks the link without a compile error. Colors come from dynamic resource keys, and ShowToast
 * later adds and removes a short-lived element in the bottom row of the same grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Synenia.App.Core.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>
/// Modal dialog for importing skills. Tabs:
///   - Paste: user pastes a SKILL.md, saved under the selected scope
///   - GitHub: list skill candidates in a repo, tick the ones they want, import them
///   - Catalog: browse curated catalogs or search skillsmp.com
///   - MCP registry: search and install MCP servers
///   - Subagents: fetch or paste Claude Code subagent files
/// </summary>
public partial class SkillImportDialog : Window
{
    /// <summary>
    /// Comma-separated fallback list: FontFamily uses the first face in it that is installed, so
    /// one string serves Windows, macOS and Linux. It is shared by the paste editors and the
    /// candidate path text.
    /// </summary>
    private const string MonospaceFonts = "Consolas, Menlo, Monaco, Courier New, monospace";

    public SkillImportDialog()
    {
        // Builds the content before any handler is attached. ShowToast relies on Content being the
        // Grid created here and silently does nothing otherwise.
        InitializeLayout();
        // PointerPressed bubbles, so this handler receives presses from any child that did not
        // mark the event handled.
        PointerPressed += OnWindowPointerPressed;
        // Tunnel routing makes the window the first stop for a key press, ahead of the focused
        // TextBox. This lets the handler act on keys even while the user is typing in one of the
        // editors.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        DataContextChanged += (_, _) =>
        {
            // Runs on every DataContext change, not just the first, so a newly assigned view model
            // also gets its catalog sources filled. A null context, or one of another type, is
            // ignored.
            if (DataContext is SkillImportViewModel viewModel)
            {
                viewModel.EnsureCatalogSourcesPopulated();
            }
        };
    }

    /// <summary>
    /// Wraps DynamicResourceExtension so it can be assigned through the binding indexer. The value
    /// follows the resource key when the resource dictionary changes, such as on a theme switch,
    /// unlike a one-time lookup.
    /// </summary>
    private static BindingBase Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Two-way so that edits made in the control (text, selected index, selected item, check state)
    /// are written back to the view model property as well as displayed.
    /// </summary>
    private static Binding TwoWay(string path) => new(path) { Mode = BindingMode.TwoWay };

    private void InitializeLayout()
    {
        Title = "Import skill";
        // The start size of 960x680 sits above the 780x540 minimum, below which the user cannot
        // shrink the window.
        Width = 960;
        Height = 680;
        MinWidth = 780;
        MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The "!" indexer turns the resource into a binding on BackgroundProperty. The caption
        // border repeats the same key, so the strip drawn over the title bar matches the rest of
        // the window.
        this[!BackgroundProperty] = Resource("ContentBackground");
        ExtendClientAreaToDecorationsHint = true;
        // With border-only decorations and ExtendClientAreaToDecorationsHint, the content is drawn over the title
        // bar area. Row 0 of the grid is therefore 36 pixels high, matching
        // ExtendClientAreaTitleBarHeightHint. Change both values together, or the caption strip
        // and the drag area drift apart.
        WindowDecorations = WindowDecorations.BorderOnly;
        ExtendClientAreaTitleBarHeightHint = 36;

        // Rows: 0 is the caption strip, 1 the header from BuildHeader, 2 the tabs taking all
        // remaining height, and 3 the bottom bar shared by the Close button and ShowToast.
        // SelectedTabIndex is two-way, and the order of the tab items fixes the mapping: 0 paste,
        // 1 GitHub, 2 catalog, 3 MCP, 4 subagents. Reordering them changes what each index means
        // to the view model.
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("36,Auto,*,Auto"),
            Children =
            {
                new Border
                {
                    // Caption label centered in the 36-pixel area that the window treats as its
                    // title bar.
                    [Grid.RowProperty] = 0,
                    [!Border.BackgroundProperty] = Resource("ContentBackground"),
                    Child = new TextBlock
                    {
                        Text = "Import skill",
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                },
                BuildHeader(),
                new TabControl
                {
                    [Grid.RowProperty] = 2,
                    Margin = new Thickness(20, 0, 20, 0),
                    [!TabControl.SelectedIndexProperty] = TwoWay("SelectedTabIndex"),
                    Items =
                    {
                        BuildPasteTab(),
                        BuildGitHubTab(),
                        BuildCatalogTab(),
                        BuildMcpTab(),
                        BuildSubagentTab(),
                    },
                },
                new StackPanel
                {
                    [Grid.RowProperty] = 3,
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(20, 16, 20, 16),
                    Children =
                    {
                        new Button
                        {
                            // The button binds only a command and has no Click handler, so what
                            // Close does depends entirely on CancelCommand in the view model.
                            [!Button.CommandProperty] = new Binding("CancelCommand"),
                            Content = "Close",
                            Padding = new Thickness(20, 8, 20, 8),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Row 1 of the root grid. It sits outside the tab control, so the "Save in" picker stays
    /// visible whichever tab is selected.
    /// </summary>
    private static Control BuildHeader() => new StackPanel
    {
        [Grid.RowProperty] = 1,
        Margin = new Thickness(20, 4, 20, 12),
        Children =
        {
            new TextBlock
            {
                Text = "Import skill",
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.ForegroundProperty] = Resource("TextPrimary"),
            },
            new TextBlock
            {
                FontSize = 12,
                [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                Text = "Add a skill from a paste, a GitHub repository, or install an MCP server.",
            },
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(0, 10, 0, 0),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Save in:",
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                    },
                    new ComboBox
                    {
                        [!ComboBox.SelectedIndexProperty] = TwoWay("TargetScopeIndex"),
                        Width = 220,
                        Items =
                        {
                            new ComboBoxItem
                            {
                                // TargetScopeIndex maps by position: 0 is this project entry and 1
                                // is global, so reordering the items changes the meaning of the
                                // index. Binding IsEnabled to HasWorkspace stops the user from
                                // picking this entry when no workspace is open. The workspace path
                                // beside it is trimmed with an ellipsis beyond 320 pixels.
                                Content = "Projekt",
                                [!IsEnabledProperty] = new Binding("HasWorkspace"),
                            },
                            new ComboBoxItem { Content = "Global (all workspaces)" },
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("WorkspacePath"),
                        FontSize = 11,
                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 320,
                    },
                },
            },
        },
    };

    /// <summary>
    /// Rows: hint, editor taking all spare height, an error line that collapses when PasteError is
    /// empty, then Save. The editor accepts Return and Tab, so Tab inserts a tab character instead
    /// of moving focus to the next control.
    /// </summary>
    private static TabItem BuildPasteTab() => new()
    {
        Header = "Paste SKILL.md",
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new TextBlock
                {
                    [Grid.RowProperty] = 0,
                    FontSize = 12,
                    [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                    Text = "Paste a SKILL.md in Anthropic format (YAML frontmatter + Markdown body).",
                    Margin = new Thickness(0, 0, 0, 8),
                },
                new TextBox
                {
                    [Grid.RowProperty] = 1,
                    [!TextBox.TextProperty] = TwoWay("PasteContent"),
                    AcceptsReturn = true,
                    AcceptsTab = true,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily(MonospaceFonts),
                    FontSize = 12,
                    Watermark = "---\nname: my-skill\ndescription: …\n---\n\nYour instructions…",
                },
                ErrorText(2, "PasteError"),
                ActionButton(3, "SavePastedCommand", "Save"),
            },
        },
    };

    /// <summary>
    /// Rows: hint, input with Fetch, status, scrollable candidate list in the star row, then Import
    /// selected. The enabled path "!IsFetchingGitHub" uses a leading "!" to negate the bound bool,
    /// so Fetch is disabled while a fetch is running. Each candidate row is built by
    /// BuildGitHubCandidateItem, with the GitHubCandidateRow as its data context.
    /// </summary>
    private static TabItem BuildGitHubTab() => new()
    {
        Header = "GitHub repository",
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                new TextBlock
                {
                    [Grid.RowProperty] = 0,
                    FontSize = 12,
                    [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                    Text = "Accepts owner/repo, https://github.com/owner/repo, #ref (branch/tag), ?path=sub/dir.",
                    Margin = new Thickness(0, 0, 0, 8),
                },
                InputRow(1, "GitHubInput", "owner/repo[#ref][?path=sub/dir]",
                    "FetchGitHubCommand", "!IsFetchingGitHub", "Fetch"),
                StatusText(2, "GitHubStatus", new Thickness(0, 0, 0, 8)),
                ListBorder(3, "GitHubCandidates",
                    new FuncDataTemplate<GitHubCandidateRow>((_, _) => BuildGitHubCandidateItem())),
                ActionButton(4, "ImportSelectedGitHubCommand", "Import selected"),
            },
        },
    };

    /// <summary>
    /// Rows: notice, source picker with an optional add-source line, filter input with Browse,
    /// status, then results in the star row. The tab has no bottom action button. Browse is
    /// disabled through "!IsBrowsingCatalog" while a browse is running.
    /// </summary>
    private static TabItem BuildCatalogTab() => new()
    {
        Header = "Browse catalog",
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*"),
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                NoticeBorder("Browse curated catalogs (anthropics/skills + community repos) or search across all of skillsmp.com. Anthropic catalog is trusted; others go through the audit dialog on install. Add more sources in appsettings.json → Skills.CatalogSources."),
                new StackPanel
                {
                    [Grid.RowProperty] = 1,
                    Spacing = 6,
                    Margin = new Thickness(0, 0, 0, 8),
                    Children =
                    {
                        new Grid
                        {
                            // The star column lets the source picker stretch across the row while
                            // the plus button keeps only its own width.
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new ComboBox
                                {
                                    // ItemsSource and SelectedItem are bound separately.
                                    // SelectedItem is two-way, so the view model both sees the
                                    // user's pick and can preselect a source.
                                    [Grid.ColumnProperty] = 0,
                                    [!ComboBox.ItemsSourceProperty] = new Binding("CatalogSources"),
                                    [!ComboBox.SelectedItemProperty] = TwoWay("SelectedCatalogSource"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    [!Button.CommandProperty] = new Binding("ToggleAddSourceCommand"),
                                    [ToolTip.TipProperty] = "Add a custom GitHub catalog repo (owner/repo)",
                                    Padding = new Thickness(10, 6, 10, 6),
                                    Margin = new Thickness(6, 0, 0, 0),
                                    Content = new MaterialIcon
                                    {
                                        Kind = MaterialIconKind.Plus,
                                        Width = 14,
                                        Height = 14,
                                    },
                                },
                            },
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            [!IsVisibleProperty] = new Binding("IsAddSourceVisible"),
                            Children =
                            {
                                new TextBox
                                {
                                    // This row's parent grid is visible only while
                                    // IsAddSourceVisible is true. Inside the StackPanel a hidden
                                    // row takes no space, so the filter input below moves up.
                                    [Grid.ColumnProperty] = 0,
                                    [!TextBox.TextProperty] = TwoWay("NewCatalogSourceInput"),
                                    Watermark = "owner/repo (e.g. exampleowner/claude-skills-marketplace)",
                                },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    [!Button.CommandProperty] = new Binding("AddCatalogSourceCommand"),
                                    Content = "Add",
                                    Padding = new Thickness(14, 6, 14, 6),
                                    Margin = new Thickness(6, 0, 0, 0),
                                },
                            },
                        },
                    },
                },
                InputRow(2, "CatalogQuery", "Filter (required for skillsmp.com search)…",
                    "BrowseCatalogCommand", "!IsBrowsingCatalog", "Browse"),
                StatusText(3, "CatalogStatus", new Thickness(0, 0, 0, 8)),
                ListBorder(4, "CatalogResults",
                    new FuncDataTemplate<CatalogSkillRow>((_, _) => BuildCatalogSkillItem())),
            },
        },
    };

    /// <summary>
    /// Rows: notice, search input, status, pager, results in the star row, then a footer note. The
    /// status uses a 4-pixel bottom margin instead of 8 because the pager row follows directly.
    /// </summary>
    private static TabItem BuildMcpTab() => new()
    {
        Header = "MCP registry",
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                NoticeBorder("MCP servers add tools your skills can call (e.g. web search, a database). This tab installs servers — not skills. Registry: smithery.ai"),
                InputRow(1, "McpQuery", "Search MCP servers…",
                    "SearchMcpCommand", "!IsSearchingMcp", "Search"),
                StatusText(2, "McpStatus", new Thickness(0, 0, 0, 4)),
                new StackPanel
                {
                    [Grid.RowProperty] = 3,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 0, 0, 8),
                    Children =
                    {
                        new Button
                        {
                            // The pager buttons bind only commands and have no IsEnabled binding,
                            // so whether Prev or Next can be used rests on the commands'
                            // CanExecute. The label between them formats McpPage through "Page
                            // {0}", so 3 shows as "Page 3".
                            [!Button.CommandProperty] = new Binding("PrevMcpPageCommand"),
                            Content = "‹ Prev",
                            Padding = new Thickness(10, 4, 10, 4),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("McpPage") { StringFormat = "Page {0}" },
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 12,
                            [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                        },
                        new Button
                        {
                            [!Button.CommandProperty] = new Binding("NextMcpPageCommand"),
                            Content = "Next ›",
                            Padding = new Thickness(10, 4, 10, 4),
                        },
                    },
                },
                ListBorder(4, "McpResults",
                    new FuncDataTemplate<SmitheryServerRow>((_, _) => BuildMcpServerItem())),
                new TextBlock
                {
                    [Grid.RowProperty] = 5,
                    FontSize = 11,
                    [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                    Margin = new Thickness(0, 8, 0, 0),
                    Text = "Installed servers are written to <workspace>/.synenia/mcp_servers.json. Restart to connect.",
                },
            },
        },
    };

    /// <summary>
    /// Eight rows: notice, two titled sections (GitHub fetch, then a name plus raw paste), the
    /// paste box in the star row, a status line and Save. SubagentStatus goes through ErrorText, so
    /// any status text is drawn in the danger color and the line collapses when it is empty.
    /// </summary>
    private static TabItem BuildSubagentTab() => new()
    {
        Header = "Claude Code subagents",
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                NoticeBorder("Subagents are Claude Code's .md files under .claude/agents/. They go to <workspace>/.claude/agents/ (NOT skills/)."),
                SectionTitle(1, "From GitHub"),
                new Grid
                {
                    [Grid.RowProperty] = 2,
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 4, 0, 10),
                    Children =
                    {
                        new TextBox
                        {
                            // The two-way text feeds SubagentGitHubInput, which the Fetch all
                            // command beside it works from.
                            [Grid.ColumnProperty] = 0,
                            [!TextBox.TextProperty] = TwoWay("SubagentGitHubInput"),
                            Watermark = "owner/repo[#ref]",
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            [!Button.CommandProperty] = new Binding("FetchSubagentFromGitHubCommand"),
                            Content = "Fetch all",
                            Padding = new Thickness(14, 6, 14, 6),
                            Margin = new Thickness(8, 0, 0, 0),
                        },
                    },
                },
                SectionTitle(3, "Or paste raw subagent .md content"),
                new Grid
                {
                    [Grid.RowProperty] = 4,
                    ColumnDefinitions = new ColumnDefinitions("120,*"),
                    Margin = new Thickness(0, 4, 0, 6),
                    Children =
                    {
                        new TextBlock
                        {
                            // The fixed 120-pixel label column keeps the name box at a set offset
                            // whatever the label text.
                            [Grid.ColumnProperty] = 0,
                            Text = "Name:",
                            FontSize = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                        },
                        new TextBox
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBox.TextProperty] = TwoWay("SubagentName"),
                            Watermark = "my-subagent",
                        },
                    },
                },
                new TextBox
                {
                    [Grid.RowProperty] = 5,
                    [!TextBox.TextProperty] = TwoWay("SubagentPaste"),
                    AcceptsReturn = true,
                    AcceptsTab = true,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = new FontFamily(MonospaceFonts),
                    FontSize = 12,
                },
                ErrorText(6, "SubagentStatus"),
                ActionButton(7, "SaveSubagentPasteCommand", "Save subagent"),
            },
        },
    };

    /// <summary>
    /// Always placed in row 0. Every caller (catalog, MCP and subagent tabs) puts it first, so
    /// using it in any other position would overlap that tab's row 0.
    /// </summary>
    private static Control NoticeBorder(string text) => new Border
    {
        [Grid.RowProperty] = 0,
        Padding = new Thickness(10),
        CornerRadius = new CornerRadius(6),
        [!Border.BackgroundProperty] = Resource("SurfaceSubtle"),
        Margin = new Thickness(0, 0, 0, 10),
        Child = new TextBlock
        {
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
            TextWrapping = TextWrapping.Wrap,
            Text = text,
        },
    };

    /// <summary>
    /// Bold small heading. The row is passed in because the subagent tab uses two of them at
    /// different rows.
    /// </summary>
    private static Control SectionTitle(int row, string text) => new TextBlock
    {
        [Grid.RowProperty] = row,
        Text = text,
        FontSize = 12,
        FontWeight = FontWeight.SemiBold,
        [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
    };

    /// <summary>
    /// Text box in the star column and button in the auto column. enabledPath is a full binding
    /// path, so callers pass a "!" prefix to disable the button while the matching busy flag is
    /// true, such as "!IsSearchingMcp" while a search runs.
    /// </summary>
    private static Control InputRow(int row, string inputPath, string watermark,
        string commandPath, string enabledPath, string buttonText) => new Grid
    {
        [Grid.RowProperty] = row,
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        Margin = new Thickness(0, 0, 0, 8),
        Children =
        {
            new TextBox
            {
                [Grid.ColumnProperty] = 0,
                [!TextBox.TextProperty] = TwoWay(inputPath),
                Watermark = watermark,
            },
            new Button
            {
                [Grid.ColumnProperty] = 1,
                [!Button.CommandProperty] = new Binding(commandPath),
                [!IsEnabledProperty] = new Binding(enabledPath),
                Content = buttonText,
                Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(8, 0, 0, 0),
            },
        },
    };

    /// <summary>
    /// The margin is a parameter because callers differ: the MCP tab uses a smaller bottom gap than
    /// the GitHub and catalog tabs.
    /// </summary>
    private static Control StatusText(int row, string path, Thickness margin) => new TextBlock
    {
        [Grid.RowProperty] = row,
        [!TextBlock.TextProperty] = new Binding(path),
        FontSize = 12,
        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
        Margin = margin,
    };

    /// <summary>
    /// The same path is bound twice, once for the text and once through IsNotNullOrEmpty for
    /// visibility. Null or "" hides the block, and an invisible control in an Auto row takes zero
    /// height, so the gap closes; "Invalid frontmatter" would show it.
    /// </summary>
    private static Control ErrorText(int row, string path) => new TextBlock
    {
        [Grid.RowProperty] = row,
        [!TextBlock.TextProperty] = new Binding(path),
        FontSize = 12,
        [!TextBlock.ForegroundProperty] = Resource("DangerRed"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
        [!IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty },
    };

    /// <summary>
    /// Right-aligned button whose only behavior is the bound command; callers give the row and
    /// label.
    /// </summary>
    private static Control ActionButton(int row, string commandPath, string text) => new Button
    {
        [Grid.RowProperty] = row,
        [!Button.CommandProperty] = new Binding(commandPath),
        Content = text,
        Padding = new Thickness(20, 8, 20, 8),
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 8, 0, 0),
    };

    /// <summary>
    /// ItemsControl has no scrolling of its own, so the ScrollViewer supplies it. Scrolling only
    /// works because every caller places this border in its grid's star row, which limits the
    /// height; in an Auto row the list would grow with its items instead.
    /// </summary>
    private static Control ListBorder(int row, string itemsPath, IDataTemplate template) => new Border
    {
        [Grid.RowProperty] = row,
        [!Border.BorderBrushProperty] = Resource("BorderDefault"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(8),
        Child = new ScrollViewer
        {
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(itemsPath),
                ItemTemplate = template,
            },
        },
    };

    /// <summary>
    /// Shows a short message at the left of the bottom bar for three seconds.
    /// </summary>
    public void ShowToast(string message)
    {
        // Returns without showing anything if Content is no longer the Grid built by
        // InitializeLayout.
        if (Content is not Grid grid) return;
        // Row 3, left-aligned, so the toast sits beside the right-aligned Close button in the same
        // cell instead of covering it.
        var toast = new Border
        {
            [Grid.RowProperty] = 3,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(6),
            [!Border.BackgroundProperty] = Resource("SurfaceSubtle"),
            Child = new TextBlock { Text = message, FontSize = 12, [!TextBlock.ForegroundProperty] = Resource("TextPrimary") },
        };
        grid.Children.Add(toast);
        // RunOnce fires once on the UI dispatcher after three seconds and removes this exact
        // border. Each call adds its own border, so toasts shown within three seconds of each
        // other share the cell, and each disappears on its own timer.
        DispatcherTimer.RunOnce(() => grid.Children.Remove(toast), TimeSpan.FromSeconds(3));
    }

    /// <summary>
    /// Row for one GitHub skill candidate: a check box ticking it for import, with its name,
    /// path in the repository and description.
    /// </summary>
    private static Control BuildGitHubCandidateItem() => new CheckBox
    {
        [!ToggleButton.IsCheckedProperty] = TwoWay("IsSelected"),
        Margin = new Thickness(4),
        Content = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    // Bindings here resolve against the GitHubCandidateRow the template is built
                    // for. The check box's two-way IsChecked writes the tick back to that row's
                    // IsSelected. The description below is capped at two lines with an ellipsis so
                    // long texts keep rows the same size.
                    [!TextBlock.TextProperty] = new Binding("Name"),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.ForegroundProperty] = Resource("TextPrimary"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Path"),
                    FontSize = 10,
                    FontFamily = new FontFamily(MonospaceFonts),
                    [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Description"),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                },
            },
        },
    };
}
