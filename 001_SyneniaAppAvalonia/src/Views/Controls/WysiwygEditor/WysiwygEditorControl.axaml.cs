using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.Services.Llm;
using Synenia.App.Core.Services.Skills;
using Material.Icons;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

public partial class WysiwygEditorControl : UserControl
{
    private StackPanel _blocksPanel = null!;
    private Border _slashPopup = null!;
    private StackPanel _slashList = null!;
    private readonly List<EditableBlock> _blocks = [];
    private string? _frontmatter;
    private ScrollViewer _scrollViewer = null!;
    private bool _suppressChange;

    /// <summary>
    /// Static, so once set it applies to every editor instance in the process.
    /// </summary>
    private static bool _mathRendererBroken;

    /// <summary>
    /// -1 means no block has focus.
    /// </summary>
    private int _focusedBlockIndex = -1;
    private bool _slashCommandActive;
    private string _slashFilter = "";

    // Wiki-link auto-complete
    private Border _linkPopup = null!;
    private StackPanel _linkList = null!;
    private bool _linkAutoCompleteActive;
    private string _linkFilter = "";

    // Tag auto-complete
    private Border _tagPopup = null!;
    private StackPanel _tagList = null!;
    private Border _bubbleToolbar = null!;
    private bool _tagAutoCompleteActive;
    private string _tagFilter = "";

    // Find in note
    private Border _findBar = null!;
    private TextBox _findInput = null!;
    private TextBlock _findCounter = null!;
    private ToggleButton _findCaseBtn = null!;
    private Canvas _findHighlightOverlay = null!;
    private readonly List<FindMatch> _findMatches = [];
    private int _findIndex = -1;
    private bool _findCaseSensitive;
    private bool _findHighlightRepaintQueued;

    private bool _isSelectAllMode;

    /// <summary>
    /// Files available for wiki-link and embed autocomplete.
    /// Set by the parent page when the file tree loads.
    /// </summary>
    public List<string> AvailableFileNames { get; set; } = [];

    /// <summary>
    /// Tags available for tag autocomplete.
    /// Set by the parent page from VaultGraph.Tags.
    /// </summary>
    public List<string> AvailableTags { get; set; } = [];

    public string Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string BasePath
    {
        get => GetValue(BasePathProperty);
        set => SetValue(BasePathProperty, value);
    }

    public event Action<string>? WikiLinkClicked;
    public event Action<string>? LinkClicked;

    private static List<SlashCommandDef> BuildSlashCommands()
    {
        // Only the placeholder text is localised. The command names and filter keys stay in
        // English.
        var heading = L.GetString("Editor_Heading");
        var task = L.GetString("Editor_Task");
        var quote = L.GetString("Editor_Quote");
        var column = L.GetString("Editor_Column");
        var cell = L.GetString("Editor_Cell");
        var content = L.GetString("Editor_Content");
        var pageName = L.GetString("Editor_PageName");
        var footnote = L.GetString("Editor_Footnote");

        return
        [
            new SlashCommandDef("Heading 1", MaterialIconKind.FormatHeader1, "# " + heading, "h1"),
            new SlashCommandDef("Heading 2", MaterialIconKind.FormatHeader2, "## " + heading, "h2"),
            new SlashCommandDef("Heading 3", MaterialIconKind.FormatHeader3, "### " + heading, "h3"),
            new SlashCommandDef("Bullet List", MaterialIconKind.FormatListBulleted, "- Item\n- Item", "list"),
            new SlashCommandDef("Numbered List", MaterialIconKind.FormatListNumbered, "1. Item\n2. Item", "numbered"),
            new SlashCommandDef("Checklist", MaterialIconKind.FormatListChecks, "- [ ] " + task + "\n- [ ] " + task, "check"),
            new SlashCommandDef("Code Block", MaterialIconKind.CodeBraces, "```\nCode\n```", "code"),
            new SlashCommandDef("Blockquote", MaterialIconKind.FormatQuoteClose, "> " + quote, "quote"),
            new SlashCommandDef("Table", MaterialIconKind.Table,
                $"| {column} | {column} |\n|--------|--------|\n| {cell}  | {cell}  |", "table"),
            new SlashCommandDef("Horizontal Rule", MaterialIconKind.Minus, "---", "hr"),
            new SlashCommandDef("Note Callout", MaterialIconKind.InformationOutline, "> [!note]\n> " + content, "note"),
            new SlashCommandDef("Warning Callout", MaterialIconKind.AlertOutline, "> [!warning]\n> " + content, "warning"),
            new SlashCommandDef("Tip Callout", MaterialIconKind.LightbulbOutline, "> [!tip]\n> " + content, "tip"),
            new SlashCommandDef("Success Callout", MaterialIconKind.CheckCircleOutline, "> [!success]\n> " + content, "success"),
            new SlashCommandDef("Danger Callout", MaterialIconKind.AlertOctagon, "> [!danger]\n> " + content, "danger"),
            new SlashCommandDef("Example Callout", MaterialIconKind.ClipboardTextOutline, "> [!example]\n> " + content, "example"),
            new SlashCommandDef("WikiLink", MaterialIconKind.LinkVariant, "[[" + pageName + "]]", "link"),
            new SlashCommandDef("Image", MaterialIconKind.ImageOutline, "![Alt](image.png)", "image"),
            new SlashCommandDef("Footnote", MaterialIconKind.TextBoxOutline, "Text[^1]\n\n[^1]: " + footnote, "footnote"),
        ];
    }

    public WysiwygEditorControl()
    {
        InitializeComponent();
        _blocksPanel = this.FindControl<StackPanel>("BlocksPanel")!;
        _scrollViewer = this.FindControl<ScrollViewer>("EditorScrollViewer")!;
        _slashPopup = this.FindControl<Border>("SlashCommandPopup")!;
        _slashList = this.FindControl<StackPanel>("SlashCommandList")!;

        _linkPopup = this.FindControl<Border>("LinkAutoCompletePopup")!;
        _linkList = this.FindControl<StackPanel>("LinkAutoCompleteList")!;

        _tagPopup = this.FindControl<Border>("TagAutoCompletePopup")!;
        _tagList = this.FindControl<StackPanel>("TagAutoCompleteList")!;

        _bubbleToolbar = this.FindControl<Border>("BubbleToolbar")!;
        WireBubbleButton("BubbleBtnBold", () => WrapSelection("**", "**"));
        WireBubbleButton("BubbleBtnItalic", () => WrapSelection("*", "*"));
        WireBubbleButton("BubbleBtnStrike", () => WrapSelection("~~", "~~"));
        WireBubbleButton("BubbleBtnCode", () => WrapSelection("`", "`"));
        WireBubbleButton("BubbleBtnLink", () => WrapSelection("[", "](url)"));
        WireBubbleButton("BubbleBtnH1", () => ConvertToHeading(1));
        WireBubbleButton("BubbleBtnH2", () => ConvertToHeading(2));
        WireBubbleButton("BubbleBtnH3", () => ConvertToHeading(3));
        WireAiMenuItem("AiMenuRephrase", AiEditorAction.Rephrase);
        WireAiMenuItem("AiMenuExpand", AiEditorAction.Expand);
        WireAiMenuItem("AiMenuShorten", AiEditorAction.Shorten);
        WireAiMenuItem("AiMenuContinue", AiEditorAction.Continue);
        WireAiMenuItem("AiMenuSummarize", AiEditorAction.Summarize);
        WireAiMenuItem("AiMenuFixGrammar", AiEditorAction.FixGrammar);
        // Opening the AI menu takes the focus, and with it the selection, from the text box; the menu items put it back.
        if (this.FindControl<Button>("BubbleBtnAi")?.Flyout is PopupFlyoutBase aiFlyout)
            aiFlyout.Opening += (_, _) => _aiSelection = FocusedBlock?.Editor is { } t ? (t.SelectionStart, t.SelectionEnd) : (0, 0);

        // A tunnel handler runs before the focused child TextBox gets the key, so these shortcuts
        // are not swallowed by it.
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel);

        WireFindBar();
    }

    private void WireFindBar()
    {
        _findBar = this.FindControl<Border>("FindBar")!;
        _findInput = this.FindControl<TextBox>("FindInput")!;
        _findCounter = this.FindControl<TextBlock>("FindCounter")!;
        _findCaseBtn = this.FindControl<ToggleButton>("FindCaseBtn")!;
        _findHighlightOverlay = this.FindControl<Canvas>("FindHighlightOverlay")!;
        // Reposition highlight rects whenever the editor's layout shifts (scroll, resize, block
        // add/remove). Cheap—only re-walks the current matches.
        LayoutUpdated += (_, _) => QueueFindHighlightRepaint();

        var prevBtn = this.FindControl<Button>("FindPrevBtn");
        var nextBtn = this.FindControl<Button>("FindNextBtn");
        var closeBtn = this.FindControl<Button>("FindCloseBtn");

        // Each find control is optional, and a missing one just leaves its feature unwired.
        if (_findInput is not null)
        {
            // Every keystroke recomputes the matches and scrolls to the current one.
            _findInput.TextChanged += (_, _) => RecomputeFindMatches(jumpToFirst: true);
            _findInput.KeyDown += OnFindInputKeyDown;
        }
        if (_findCaseBtn is not null)
        {
            _findCaseBtn.IsCheckedChanged += (_, _) =>
            {
                _findCaseSensitive = _findCaseBtn.IsChecked == true;
                RecomputeFindMatches(jumpToFirst: true);
            };
        }
        if (prevBtn is not null) prevBtn.Click += (_, _) => StepFindMatch(-1);
        if (nextBtn is not null) nextBtn.Click += (_, _) => StepFindMatch(+1);
        if (closeBtn is not null) closeBtn.Click += (_, _) => CloseFindBar();
    }

    // Last resolved RAG hits for the current AI generation.
    // These are surfaced as clickable source pills so users can open the source file.
    private IReadOnlyList<RagHit> _lastRagHits = [];

    private void WireBubbleButton(string name, Action action)
    {
        var button = this.FindControl<Button>(name);
        // A button missing from the XAML is skipped, so the layout can leave out bubble buttons.
        if (button is null) return;

        // Run the action, then let the bubble re-measure.
        button.Click += (_, _) =>
        {
            action();
            UpdateBubbleToolbar();
        };
    }

    // Shared AI service, injected by the host view after construction (the control is
    // declared in XAML, so we can't do constructor injection). When set, shows the AI
    // menu on the bubble; when null/unconfigured the menu stays hidden.
    private AiEditorActionsService? _aiActions;
    public AiEditorActionsService? AiActions
    {
        get => _aiActions;
        set { _aiActions = value; UpdateAiBubbleVisibility(); }
    }

    // Cancellation for an in-flight AI stream — a new action cancels the old one.
    private CancellationTokenSource? _aiRunCts;

    // The text box selection when the AI menu opened.
    private (int Start, int End) _aiSelection;

    private void WireAiMenuItem(string name, AiEditorAction action)
    {
        // A menu item missing from the XAML is skipped without error.
        if (this.FindControl<MenuItem>(name) is { } item)
            item.Click += (_, _) =>
            {
                if (FocusedBlock?.Editor is { } tb) (tb.SelectionStart, tb.SelectionEnd) = _aiSelection;
                RunAiActionAsync(action);
            };
    }

    /// <summary>Shows or hides the AI flyout based on whether the service is configured.</summary>
    private void UpdateAiBubbleVisibility()
    {
        // Treated as false when the service is null.
        var show = _aiActions?.IsConfigured == true;
        if (this.FindControl<Button>("BubbleBtnAi") is { } ai)
            ai.IsVisible = show;
        // The divider hides in lockstep with the button.
        if (this.FindControl<Border>("BubbleAiDivider") is { } divider)
            divider.IsVisible = show;
    }

    /// <summary>
    /// Renders the source-file hits from the latest RAG retrieval as a small flyout under
    /// the sources pill in the AI bubble. Hidden when there are no resolved hits.
    /// </summary>
    private void UpdateSourcesPill()
    {
        var btn = this.FindControl<Button>("BubbleBtnSources");
        var label = this.FindControl<TextBlock>("BubbleSourcesLabel");
        if (btn is null || label is null) return;

        if (_lastRagHits.Count == 0)
        {
            btn.IsVisible = false;
            return;
        }

        btn.IsVisible = true;
        // The invariant culture keeps the count in plain ASCII digits whatever the UI locale is.
        label.Text = _lastRagHits.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The menu entries are rebuilt only when the XAML flyout is a MenuFlyout. Otherwise the
        // pill shows the count alone.
        if (btn.Flyout is not MenuFlyout flyout) return;
        flyout.Items.Clear();
        foreach (var hit in _lastRagHits)
        {
            // Heading path hints at which section of the file the model pulled from;
            // surface it next to the filename when present.
            var displayName = string.IsNullOrEmpty(hit.HeadingPath)
                ? hit.FileName
                : $"{hit.FileName} \u203A {hit.HeadingPath}";
            var item = new MenuItem { Header = displayName };
            // The path is copied into a local so each menu item's handler opens its own hit.
            var path = hit.FilePath;
            item.Click += (_, _) => SourceFileClicked?.Invoke(path);
            flyout.Items.Add(item);
        }
    }

    /// <summary>
    /// Fires once per click on a generation-side source pill — paired with the
    /// <see cref="RagHit.FilePath"/>. The page host wires this to its open-note navigation.
    /// </summary>
    public event Action<string>? SourceFileClicked;

    /// <summary>
    /// Streams a user-defined skill against the focused block's selection or block text.
    /// Mirrors <see cref="RunAiActionAsync(AiEditorAction)"/> but uses the supplied
    /// custom prompt instead of a hardcoded <see cref="AiEditorAction"/>.
    /// </summary>
    public Task RunSkillAsync(Skill skill) => RunAiExecutionAsync(skill, null);

    private Task RunAiActionAsync(AiEditorAction action) => RunAiExecutionAsync(null, action);

    private async Task RunAiExecutionAsync(Skill? skill, AiEditorAction? action)
    {
        // Nothing runs without a configured service, or without a skill or an action to run.
        if (_aiActions is null || !_aiActions.IsConfigured) return;
        if (skill is null && action is null) return;
        var block = FocusedBlock;
        if (block?.Editor is null) return;
        var tb = block.Editor;
        var fullText = tb.Text ?? "";
        var start = tb.SelectionStart;
        var end = tb.SelectionEnd;
        // A backwards selection is normalised so that start <= end for the Substring calls below.
        if (end < start) (start, end) = (end, start);
        // With no selection the whole block is used as the input, and is what the result replaces.
        // A blank or whitespace-only input stops the run before anything is changed.
        if (end == start) (start, end) = (0, fullText.Length);
        var selected = end > start ? fullText.Substring(start, end - start) : fullText;
        if (string.IsNullOrWhiteSpace(selected)) return;

        var before = fullText.Substring(0, start);
        var after = fullText[end..];

        // Accumulates the generation.
        var generated = "";

        // Starting a new action cancels any stream still in flight, so two generations never write
        // into the same TextBox at once.
        _aiRunCts?.Cancel();
        _aiRunCts = new CancellationTokenSource();
        var ct = _aiRunCts.Token;

        // Continue appends after the selection; the other actions replace it.
        var isContinue = action == AiEditorAction.Continue;
        var writeStart = isContinue ? end : start;
        var keepBefore = isContinue ? fullText.Substring(0, end) : before;
        var keepAfter = after;

        // _suppressChange is held across each programmatic write so the intermediate text is not
        // committed as a user edit. It is reset right after each write, never left on across an
        // await.
        _suppressChange = true;
        // The selection is removed up front, so the streamed text grows in its place. Continue
        // keeps the selection and writes after it. For "ab[cd]ef", Rephrase streams between "ab"
        // and "ef", while Continue streams between "abcd" and "ef".
        tb.Text = keepBefore + keepAfter;
        tb.SelectionStart = writeStart;
        tb.SelectionEnd = writeStart;
        _suppressChange = false;

        // Hits from an earlier run are cleared first, so the pill never shows sources from a
        // different generation.
        _lastRagHits = Array.Empty<RagHit>();
        UpdateSourcesPill();

        // The retrieval resolves on the consumer's background thread; post back to the UI
        // thread so the bubble pill update doesn't fire a cross-thread property change.
        Action<IReadOnlyList<RagHit>> onRagHits = hits =>
        {
            // The field is assigned on the calling thread, and only the UI refresh is posted to
            // the UI thread.
            _lastRagHits = hits;
            Dispatcher.UIThread.Post(UpdateSourcesPill);
        };

        // A skill takes priority over an action. When there is no skill, action is known to be
        // non-null because of the guard above.
        var stream = skill is not null
            ? _aiActions.StreamSkillAsync(skill, selected, onRagHits, ct)
            : _aiActions.StreamActionAsync(action!.Value, selected, onRagHits, ct);

        try
        {
            await foreach (var chunk in stream)
            {
                // Checked inside the loop as well, so a cancelled run stops writing even if the
                // stream still hands over a buffered chunk.
                if (ct.IsCancellationRequested) break;
                generated += chunk;
                _suppressChange = true;
                // Every chunk rebuilds the whole text from the fixed before and after parts and
                // moves the caret to the end of what has been generated so far. If the stream
                // yields "Hel" then "lo", the caret ends at writeStart+5.
                tb.Text = keepBefore + generated + keepAfter;
                tb.SelectionStart = writeStart + generated.Length;
                tb.SelectionEnd = writeStart + generated.Length;
                _suppressChange = false;
            }

            // Keep the generated text selected so the user can act on it directly.
            tb.SelectionStart = writeStart;
            tb.SelectionEnd = writeStart + generated.Length;

            _suppressChange = true;
            // Text is written only once, after the stream ends, so the whole generation lands as
            // one change and not one change per chunk.
            Text = SerializeToMarkdown(); // single commit → single undo step
            _suppressChange = false;
        }
        catch (OperationCanceledException)
        {
            // User cancelled — leave the (partially edited) text in place.
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "AI {Kind} failed", skill?.Id ?? action?.ToString() ?? "<unknown>");
            _suppressChange = true;
            // On failure the TextBox goes back to its exact text and selection from before the
            // run. On cancellation the partial text is left in place and Text is not updated.
            tb.Text = fullText;
            tb.SelectionStart = start;
            tb.SelectionEnd = end;
            _suppressChange = false;
        }
    }

    /// <summary>
    /// WysiwygEditorControl sits above a ScrollViewer, so it has to see key events while the
    /// caret is inside a child TextBox — using the Tunnel strategy from here.
    /// </summary>
    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        // Meta is treated the same as Control, so the same shortcuts work with Cmd on macOS.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                   e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // Ctrl+Shift+F is left alone so it can go to other handlers.
        if (ctrl && e.Key == Key.F && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            OpenFindBar();
            e.Handled = true;
            return;
        }
        // A second Ctrl+A while select-all mode is already on is not handled here and passes
        // through to the focused TextBox.
        if (ctrl && e.Key == Key.A && !_isSelectAllMode)
        {
            SelectAll();
            e.Handled = true;
            return;
        }
        // Escape is only consumed when select-all mode is active. Otherwise it passes on
        // unhandled.
        if (e.Key == Key.Escape && _isSelectAllMode)
        {
            ExitSelectAllMode();
            e.Handled = true;
        }
    }
}
