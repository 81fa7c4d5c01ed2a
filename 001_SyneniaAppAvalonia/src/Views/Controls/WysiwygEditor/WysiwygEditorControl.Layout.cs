/*
 * Builds the editor control's visual tree in code. The tree is a scrolling stack of blocks under a
 * canvas that ignores hit testing, plus three autocomplete cards, a floating formatting toolbar
 * with an AI menu and a sources button, and a find bar. All of these are children of one root
 * Panel, so the cards layer over the editor surface. Each named element passes through Register,
 * which records it in a single NameScope that is attached to the control and completed only after
 * everything is built. Colours, tooltips, the watermark and menu headers are bound by resource key
 * as dynamic resources, so they track resource changes at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

public partial class WysiwygEditorControl : UserControl
{
    private const string PopupShadow = "0 4 16 0 #30000000";
    /// <summary>
    /// Added to every button made by CreateIconButton, so styles can target those buttons as a
    /// group.
    /// </summary>
    private const string IconClass = "SyneniaIcon";

    /// <summary>
    /// These element fields are assigned only in InitializeComponent and stay null until it has
    /// run.
    /// </summary>
    private ScrollViewer EditorScrollViewer;
    private StackPanel BlocksPanel;
    private Canvas FindHighlightOverlay;

    private Border TagAutoCompletePopup;
    private StackPanel TagAutoCompleteList;
    private Border LinkAutoCompletePopup;
    private StackPanel LinkAutoCompleteList;
    private Border SlashCommandPopup;
    private StackPanel SlashCommandList;

    private Border BubbleToolbar;
    private Button BubbleBtnBold;
    private Button BubbleBtnItalic;
    private Button BubbleBtnStrike;
    private Button BubbleBtnH1;
    private Button BubbleBtnH2;
    private Button BubbleBtnH3;
    private Button BubbleBtnLink;
    private Button BubbleBtnCode;
    private Border BubbleAiDivider;
    private Button BubbleBtnAi;
    private MenuItem AiMenuRephrase;
    private MenuItem AiMenuExpand;
    private MenuItem AiMenuShorten;
    private MenuItem AiMenuContinue;
    private MenuItem AiMenuSummarize;
    private MenuItem AiMenuFixGrammar;
    private Button BubbleBtnSources;
    private TextBlock BubbleSourcesLabel;

    private Border FindBar;
    private TextBox FindInput;
    private TextBlock FindCounter;
    private ToggleButton FindCaseBtn;
    private Button FindPrevBtn;
    private Button FindNextBtn;
    private Button FindCloseBtn;

    /// <summary>
    /// Both TextBox styles set the template's PART_BorderElement thickness to zero, one while
    /// focused and one at all times. Every element is registered before the scope is attached to
    /// this control and completed.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        BindResource(this, BackgroundProperty, "ContentBackground");

        Styles.Add(new Style(x => x.OfType<TextBox>().Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters = { new Setter(Border.BorderThicknessProperty, new Thickness(0)) }
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<Border>().Name("PART_BorderElement"))
        {
            Setters = { new Setter(Border.BorderThicknessProperty, new Thickness(0)) }
        });

        var root = new Panel();
        Content = root;

        // Editor surface
        BlocksPanel = Register(scope, new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(24, 16, 24, 160)
        }, "BlocksPanel");

        FindHighlightOverlay = Register(scope, new Canvas
        {
            IsHitTestVisible = false,
            ClipToBounds = false
        }, "FindHighlightOverlay");

        var surface = new Panel();
        surface.Children.Add(BlocksPanel);
        surface.Children.Add(FindHighlightOverlay);

        EditorScrollViewer = Register(scope, new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = surface
        }, "EditorScrollViewer");
        root.Children.Add(EditorScrollViewer);

        // Autocomplete popups
        TagAutoCompletePopup = CreatePopup(scope, "TagAutoCompletePopup", 250, 220, 200, "TagAutoCompleteList", out TagAutoCompleteList);
        root.Children.Add(TagAutoCompletePopup);

        LinkAutoCompletePopup = CreatePopup(scope, "LinkAutoCompletePopup", 300, 250, 230, "LinkAutoCompleteList", out LinkAutoCompleteList);
        root.Children.Add(LinkAutoCompletePopup);

        SlashCommandPopup = CreatePopup(scope, "SlashCommandPopup", 280, 300, 280, "SlashCommandList", out SlashCommandList);
        root.Children.Add(SlashCommandPopup);

        // Bubble toolbar
        var bubbleButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 1
        };

        BubbleBtnBold = CreateIconButton<Button>(scope, "BubbleBtnBold", "Bubble_Bold", 28, 28, new Thickness(4),
            CreateIcon(14, "M6 4h4.5a3.5 3.5 0 0 1 2.5 6 3.5 3.5 0 0 1-2.5 6H6V4m2 2v4h2.5a2 2 0 0 0 0-4H8m0 6v4h2.5a2 2 0 0 0 0-4H8Z", "TextPrimary"));
        bubbleButtons.Children.Add(BubbleBtnBold);

        BubbleBtnItalic = CreateIconButton<Button>(scope, "BubbleBtnItalic", "Bubble_Italic", 28, 28, new Thickness(4),
            CreateIcon(14, "M10 4v2h2.2l-3.4 8H6v2h8v-2h-2.2l3.4-8H18V4h-8Z", "TextPrimary"));
        bubbleButtons.Children.Add(BubbleBtnItalic);

        BubbleBtnStrike = CreateIconButton<Button>(scope, "BubbleBtnStrike", "Bubble_Strike", 28, 28, new Thickness(4),
            CreateIcon(14, "M3 12h18v1H3v-1m7-8h4a3 3 0 0 1 3 3h-2a1 1 0 0 0-1-1h-4a1 1 0 0 0-1 1 1 1 0 0 0 1 1h4v2H10a3 3 0 0 1-3-3 3 3 0 0 1 3-3m-3 12a3 3 0 0 0 3 3h4a3 3 0 0 0 3-3h-2a1 1 0 0 1-1 1h-4a1 1 0 0 1-1-1H7Z", "TextPrimary"));
        bubbleButtons.Children.Add(BubbleBtnStrike);

        bubbleButtons.Children.Add(CreateDivider());

        BubbleBtnH1 = CreateIconButton<Button>(scope, "BubbleBtnH1", "Bubble_Heading1", 28, 28, new Thickness(4),
            CreateLabel("H1", 11, FontWeight.Bold));
        bubbleButtons.Children.Add(BubbleBtnH1);

        BubbleBtnH2 = CreateIconButton<Button>(scope, "BubbleBtnH2", "Bubble_Heading2", 28, 28, new Thickness(4),
            CreateLabel("H2", 11, FontWeight.Bold));
        bubbleButtons.Children.Add(BubbleBtnH2);

        BubbleBtnH3 = CreateIconButton<Button>(scope, "BubbleBtnH3", "Bubble_Heading3", 28, 28, new Thickness(4),
            CreateLabel("H3", 11, FontWeight.Bold));
        bubbleButtons.Children.Add(BubbleBtnH3);

        bubbleButtons.Children.Add(CreateDivider());

        BubbleBtnLink = CreateIconButton<Button>(scope, "BubbleBtnLink", "Bubble_Link", 28, 28, new Thickness(4),
            CreateIcon(14, "M10.59 13.41a1 1 0 0 1 0-1.41 1 1 0 0 1 1.41 0c1.17 1.17 1.17 3.07 0 4.24l-3 3c-1.17 1.17-3.07 1.17-4.24 0-1.17-1.17-1.17-3.07 0-4.24l1.3-1.29a5.97 5.97 0 0 0 .47 2.06l-.36.37a1 1 0 0 0 0 1.41 1 1 0 0 0 1.41 0l3-3m2.82-4.82a1 1 0 0 1 0 1.41 1 1 0 0 1-1.41 0c-1.17-1.17-1.17-3.07 0-4.24l3-3c1.17-1.17 3.07-1.17 4.24 0 1.17 1.17 1.17 3.07 0 4.24l-1.3 1.29a5.97 5.97 0 0 0-.47-2.06l.36-.37a1 1 0 0 0 0-1.41 1 1 0 0 0-1.41 0l-3 3m-.77-2.05a1 1 0 0 1 1.41 0 1 1 0 0 1 0 1.41l-6.36 6.36a1 1 0 0 1-1.41 0 1 1 0 0 1 0-1.41l6.36-6.36Z", "TextPrimary"));
        bubbleButtons.Children.Add(BubbleBtnLink);

        BubbleBtnCode = CreateIconButton<Button>(scope, "BubbleBtnCode", "Bubble_Code", 28, 28, new Thickness(4),
            CreateLabel("</>", 10, FontWeight.SemiBold));
        bubbleButtons.Children.Add(BubbleBtnCode);

        BubbleAiDivider = Register(scope, CreateDivider(), "BubbleAiDivider");
        BubbleAiDivider.IsVisible = false;
        bubbleButtons.Children.Add(BubbleAiDivider);

        // AI actions button
        var aiMenu = new MenuFlyout();
        AiMenuRephrase = CreateMenuItem(scope, "AiMenuRephrase", "Ai_Action_Rephrase");
        aiMenu.Items.Add(AiMenuRephrase);
        AiMenuExpand = CreateMenuItem(scope, "AiMenuExpand", "Ai_Action_Expand");
        aiMenu.Items.Add(AiMenuExpand);
        AiMenuShorten = CreateMenuItem(scope, "AiMenuShorten", "Ai_Action_Shorten");
        aiMenu.Items.Add(AiMenuShorten);
        AiMenuContinue = CreateMenuItem(scope, "AiMenuContinue", "Ai_Action_Continue");
        aiMenu.Items.Add(AiMenuContinue);
        aiMenu.Items.Add(new Separator());
        AiMenuSummarize = CreateMenuItem(scope, "AiMenuSummarize", "Ai_Action_Summarize");
        aiMenu.Items.Add(AiMenuSummarize);
        AiMenuFixGrammar = CreateMenuItem(scope, "AiMenuFixGrammar", "Ai_Action_FixGrammar");
        aiMenu.Items.Add(AiMenuFixGrammar);

        var aiCaret = new TextBlock
        {
            Text = "▾",
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(aiCaret, TextBlock.ForegroundProperty, "TextSecondary");

        var aiContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        aiContent.Children.Add(CreateIcon(13, "M12 2 14.09 8.26 20 9 15 13.97 16.18 20 12 17 7.82 20 9 13.97 4 9 9.91 8.26 12 2Z", "AccentBlue"));
        aiContent.Children.Add(aiCaret);

        BubbleBtnAi = CreateIconButton<Button>(scope, "BubbleBtnAi", "Bubble_AiActions", 36, 28, new Thickness(4), aiContent);
        BubbleBtnAi.IsVisible = false;
        BubbleBtnAi.Flyout = aiMenu;
        bubbleButtons.Children.Add(BubbleBtnAi);

        // Sources button
        BubbleSourcesLabel = Register(scope, new TextBlock
        {
            Text = "0",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        }, "BubbleSourcesLabel");
        BindResource(BubbleSourcesLabel, TextBlock.ForegroundProperty, "AccentBlue");

        var sourcesContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        sourcesContent.Children.Add(CreateIcon(11, "M4 6h16v2H4V6m0 5h16v2H4v-2m0 5h16v2H4v-2Z", "AccentBlue"));
        sourcesContent.Children.Add(BubbleSourcesLabel);

        BubbleBtnSources = CreateIconButton<Button>(scope, "BubbleBtnSources", "Bubble_Sources", double.NaN, 28, new Thickness(6, 0, 6, 0), sourcesContent);
        BubbleBtnSources.MinWidth = 44;
        BubbleBtnSources.IsVisible = false;
        BubbleBtnSources.Flyout = new MenuFlyout();
        bubbleButtons.Children.Add(BubbleBtnSources);

        BubbleToolbar = CreateCard(scope, "BubbleToolbar");
        BubbleToolbar.HorizontalAlignment = HorizontalAlignment.Left;
        BubbleToolbar.VerticalAlignment = VerticalAlignment.Top;
        BubbleToolbar.Padding = new Thickness(4, 3, 4, 3);
        BubbleToolbar.Child = bubbleButtons;
        root.Children.Add(BubbleToolbar);

        // Find bar
        var findItems = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };

        FindInput = Register(scope, new TextBox
        {
            Width = 220,
            MinHeight = 26,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(4, 2, 4, 2),
            VerticalContentAlignment = VerticalAlignment.Center
        }, "FindInput");
        BindResource(FindInput, TextBox.WatermarkProperty, "Find_Placeholder");
        findItems.Children.Add(FindInput);

        FindCounter = Register(scope, new TextBlock
        {
            Text = "",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 52,
            TextAlignment = TextAlignment.Right
        }, "FindCounter");
        BindResource(FindCounter, TextBlock.ForegroundProperty, "TextMuted");
        findItems.Children.Add(FindCounter);

        FindCaseBtn = CreateIconButton<ToggleButton>(scope, "FindCaseBtn", "Find_CaseSensitive", 26, 26, new Thickness(0),
            CreateLabel("Aa", 11, FontWeight.SemiBold));
        findItems.Children.Add(FindCaseBtn);

        FindPrevBtn = CreateIconButton<Button>(scope, "FindPrevBtn", "Find_Prev", 26, 26, new Thickness(4),
            CreateIcon(12, "M7 14l5-5 5 5H7z", "TextPrimary"));
        findItems.Children.Add(FindPrevBtn);

        FindNextBtn = CreateIconButton<Button>(scope, "FindNextBtn", "Find_Next", 26, 26, new Thickness(4),
            CreateIcon(12, "M7 10l5 5 5-5H7z", "TextPrimary"));
        findItems.Children.Add(FindNextBtn);

        FindCloseBtn = CreateIconButton<Button>(scope, "FindCloseBtn", "Find_Close", 26, 26, new Thickness(4),
            CreateIcon(11, "M19 6.41 17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12 19 6.41Z", "TextSecondary"));
        findItems.Children.Add(FindCloseBtn);

        FindBar = CreateCard(scope, "FindBar");
        FindBar.HorizontalAlignment = HorizontalAlignment.Right;
        FindBar.VerticalAlignment = VerticalAlignment.Top;
        FindBar.Margin = new Thickness(0, 12, 20, 0);
        FindBar.Padding = new Thickness(6, 4, 6, 4);
        FindBar.ZIndex = 100;
        FindBar.Child = findItems;
        root.Children.Add(FindBar);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    private static T Register<T>(INameScope scope, T element, string name) where T : StyledElement
    {
        // Sets Name on the element as well as registering it, so lookups by either route give the
        // same element.
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The dynamic resource is looked up from the target's position in the tree and re-applied
        // when that resource changes.
        target.Bind(property, new DynamicResourceExtension(key));
    }

    private static Border CreateCard(INameScope scope, string name)
    {
        // Cards start hidden and stay invisible until something sets IsVisible.
        var card = Register(scope, new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            BoxShadow = BoxShadows.Parse(PopupShadow)
        }, name);
        BindResource(card, Border.BackgroundProperty, "CardBackground");
        BindResource(card, Border.BorderBrushProperty, "BorderDefault");
        return card;
    }

    /// <summary>
    /// For the tag popup, the card is capped at 250×220 and has 4 of padding and a 1-pixel border.
    /// Its list viewport is capped at 200, so a longer list scrolls inside the card.
    /// </summary>
    private static Border CreatePopup(INameScope scope, string name, double maxWidth, double maxHeight, double listMaxHeight, string listName, out StackPanel list)
    {
        var popup = CreateCard(scope, name);
        popup.MaxWidth = maxWidth;
        popup.MaxHeight = maxHeight;
        popup.HorizontalAlignment = HorizontalAlignment.Left;
        popup.VerticalAlignment = VerticalAlignment.Top;
        popup.Padding = new Thickness(4);

        list = Register(scope, new StackPanel { Spacing = 1 }, listName);
        popup.Child = new ScrollViewer
        {
            MaxHeight = listMaxHeight,
            Content = list
        };
        return popup;
    }

    /// <summary>
    /// T may be Button or ToggleButton, since ToggleButton derives from Button. A width of
    /// double.NaN, as for the sources button, leaves the width automatic.
    /// </summary>
    private static T CreateIconButton<T>(INameScope scope, string name, string tipKey, double width, double height, Thickness padding, Control content)
        where T : Button, new()
    {
        var button = Register(scope, new T
        {
            Width = width,
            Height = height,
            Padding = padding,
            Content = content,
            // Not focusable, so a click keeps the text box's focus and selection for the action.
            Focusable = false
        }, name);
        button.Classes.Add(IconClass);
        BindResource(button, ToolTip.TipProperty, tipKey);
        return button;
    }

    private static PathIcon CreateIcon(double size, string data, string brushKey)
    {
        // Geometry.Parse reads SVG-style path data, and the icon is drawn in a square of the given
        // size.
        var icon = new PathIcon
        {
            Width = size,
            Height = size,
            Data = Geometry.Parse(data)
        };
        BindResource(icon, PathIcon.ForegroundProperty, brushKey);
        return icon;
    }

    private static TextBlock CreateLabel(string text, double fontSize, FontWeight weight)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = weight,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(label, TextBlock.ForegroundProperty, "TextPrimary");
        return label;
    }

    private static Border CreateDivider()
    {
        // One pixel wide and stretched vertically, so it spans the toolbar's height minus its
        // 4-pixel top and bottom margins.
        var divider = new Border
        {
            Width = 1,
            Margin = new Thickness(3, 4, 3, 4),
            VerticalAlignment = VerticalAlignment.Stretch
        };
        BindResource(divider, Border.BackgroundProperty, "BorderDefault");
        return divider;
    }

    private static MenuItem CreateMenuItem(INameScope scope, string name, string headerKey)
    {
        // The header comes from the resource key, so the visible text depends on the loaded
        // resources.
        var item = Register(scope, new MenuItem(), name);
        BindResource(item, MenuItem.HeaderProperty, headerKey);
        return item;
    }
}
