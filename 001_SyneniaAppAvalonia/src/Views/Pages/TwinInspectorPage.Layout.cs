/*
 * Builds the whole Twin Inspector page in code as a two-row grid: a fixed header with a title, a
 * capture button and a status line, then a scrolling column of cards. All fixed text and brushes
 * come from resource keys through BindResource, and all live values come from path bindings
 * against the DataContext the page inherits. Cards bound to HasWorkspace show only when a
 * workspace is open, and the one bound to its negation shows only when none is open. The diff
 * panel rebinds its own DataContext to Diff, so every path inside it resolves against the diff
 * object rather than the page's view model.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Synenia.App.Core.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

[UnconditionalSuppressMessage("ReflectionAnalysis", "IL2091:DynamicallyAccessedMembers", Justification = "Avalonia XAML compiler generates binding accessors.")]
public partial class TwinInspectorPage : UserControl
{
    /// <summary>
    /// Icon kinds are kept as constants so the header's look can be changed in one place without
    /// searching the builder methods.
    /// </summary>
    private const MaterialIconKind HeaderIconKind = MaterialIconKind.MoleculeCo2;
    private const MaterialIconKind CaptureIconKind = MaterialIconKind.CameraOutline;

    /// <summary>
    /// The visual tree exists once construction returns, but bindings show values only after a
    /// DataContext is set on the page or inherited by it.
    /// </summary>
    public TwinInspectorPage()
    {
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        // Row 0 ("Auto") takes only the header's height and row 1 ("*") takes the rest, so the
        // header stays in place while the body scrolls.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        root.Children.Add(CreateHeader());

        // The star row gives the ScrollViewer a bounded height, and that bound is what lets the
        // card column scroll instead of stretching past the window.
        var scroll = new ScrollViewer { Padding = new Thickness(20), Content = CreateBody() };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        Content = root;
    }

    private static Border CreateHeader()
    {
        var icon = new MaterialIcon
        {
            Kind = HeaderIconKind,
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The accent colour is looked up by key, so a resource change recolours the icon without
        // rebuilding the header.
        BindResource(icon, TemplatedControl.ForegroundProperty, "AccentBlue");

        var titles = new StackPanel();
        titles.Children.Add(CreateResourceText("Twin_Title", 20, "TextPrimary", FontWeight.Bold));
        titles.Children.Add(CreateResourceText("Twin_Subtitle", 12, "TextSecondary"));

        var captureContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        captureContent.Children.Add(new MaterialIcon { Kind = CaptureIconKind, Width = 16, Height = 16 });
        var captureText = new TextBlock();
        BindResource(captureText, TextBlock.TextProperty, "Twin_Capture");
        captureContent.Children.Add(captureText);

        var captureButton = new Button { Margin = new Thickness(20, 0, 0, 0), Content = captureContent };
        captureButton.Classes.Add("SyneniaPrimary");
        // The command and the enabled state come from the view model, so the button is disabled
        // whenever HasWorkspace is false.
        captureButton.Bind(Button.CommandProperty, new Binding("CaptureSnapshotCommand"));
        captureButton.Bind(InputElement.IsEnabledProperty, new Binding("HasWorkspace"));
        BindResource(captureButton, ToolTip.TipProperty, "Twin_CaptureTip");

        var status = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12
        };
        // StatusMessage is shown as it is, with no converter, and it sits beside the button in the
        // same horizontal row.
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        BindResource(status, TextBlock.ForegroundProperty, "TextMuted");

        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        headerPanel.Children.Add(icon);
        headerPanel.Children.Add(titles);
        headerPanel.Children.Add(captureButton);
        headerPanel.Children.Add(status);

        var header = new Border
        {
            Padding = new Thickness(20, 16, 20, 16),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = headerPanel
        };
        // Row 0 is set explicitly even though it is the default, so the header's place in the grid
        // does not depend on that default.
        Grid.SetRow(header, 0);
        BindResource(header, Border.BorderBrushProperty, "BorderDefault");
        return header;
    }

    /// <summary>
    /// The order of the cards here is their order on screen, top to bottom. A card whose IsVisible
    /// binding is false takes no layout space, so no gaps appear.
    /// </summary>
    private StackPanel CreateBody()
    {
        var body = new StackPanel { Spacing = 20 };
        body.Children.Add(CreateNoWorkspaceCard());
        body.Children.Add(CreateLiveStatusCard());
        body.Children.Add(CreateReactorCard());
        body.Children.Add(CreateSyncSourcesCard());
        body.Children.Add(CreateSnapshotsCard());
        return body;
    }

    private static Border CreateNoWorkspaceCard()
    {
        var message = CreateResourceText("Twin_NoWorkspaceBody", 12, "TextSecondary");
        message.TextWrapping = TextWrapping.Wrap;

        // In "!HasWorkspace" the leading "!" is Avalonia's negation operator, which makes this
        // card the opposite of every other card in the body.
        return CreateCard("!HasWorkspace", "SurfaceSubtle", 6, CreateSectionTitle("Twin_NoWorkspaceTitle"), message);
    }

    private static Border CreateLiveStatusCard()
    {
        // Long workspace paths are cut with an ellipsis instead of wrapping, which keeps the
        // card's height fixed.
        var path = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        path.Bind(TextBlock.TextProperty, new Binding("WorkspacePath"));
        BindResource(path, TextBlock.ForegroundProperty, "TextMuted");

        // The eight stats fill 4 columns by 2 rows from left to right: files, chunks, embeddings
        // and entity mentions on the first row, then distinct entities, relations, labels and
        // predicates on the second.
        var stats = new UniformGrid { Columns = 4, Rows = 2 };
        // Each "Live.X" path reads through the view model's Live object, so replacing Live
        // refreshes all eight values at once.
        stats.Children.Add(CreateLiveStat("Live.FileCount", "Twin_Files"));
        stats.Children.Add(CreateLiveStat("Live.ChunkCount", "Twin_Chunks"));
        stats.Children.Add(CreateLiveStat("Live.EmbeddingCount", "Twin_Embeddings"));
        stats.Children.Add(CreateLiveStat("Live.EntityCount", "Twin_EntityMentions"));
        stats.Children.Add(CreateLiveStat("Live.EntityDistinctCount", "Twin_DistinctEntities"));
        stats.Children.Add(CreateLiveStat("Live.RelationCount", "Twin_Relations"));
        stats.Children.Add(CreateLiveStat("Live.LabelDistinctCount", "Twin_EntityLabels"));
        stats.Children.Add(CreateLiveStat("Live.PredicateDistinctCount", "Twin_Predicates"));

        return CreateCard("HasWorkspace", "ContentBackground", 12, CreateSectionTitle("Twin_LiveStatus"), path, stats);
    }

    private static Border CreateReactorCard()
    {
        var description = CreateResourceText("Twin_ReactorBody", 11, "TextSecondary");
        description.TextWrapping = TextWrapping.Wrap;

        var counts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20 };
        counts.Children.Add(CreateCountLine("Twin_RoutinesActive", "ActiveRoutineCount"));
        counts.Children.Add(CreateCountLine("Twin_GraphRoutines", "GraphRoutineCount"));

        return CreateCard("HasWorkspace", "ContentBackground", 8, CreateSectionTitle("Twin_Reactor"), description, counts);
    }

    private Border CreateSyncSourcesCard()
    {
        var empty = CreateResourceText("Twin_NoSyncSources", 11, "TextMuted");
        // "!" turns Count into a bool and negates it. Count 0 gives false, which is negated to
        // true, so the hint is visible. Count 3 gives true, which is negated to false, so the hint
        // is hidden.
        empty.Bind(Visual.IsVisibleProperty, new Binding("!SyncSources.Count"));

        var sources = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TwinSyncSourceRow>((row, _) => BuildSyncSourceItem())
        };
        sources.Bind(ItemsControl.ItemsSourceProperty, new Binding("SyncSources"));

        return CreateCard("HasWorkspace", "ContentBackground", 8, CreateSectionTitle("Twin_SyncSources"), empty, sources);
    }

    private Border CreateSnapshotsCard()
    {
        // The Before and After pickers share the width equally through two star columns, with
        // margins that leave a 16-unit gap between them.
        var pickers = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        pickers.Children.Add(CreateSnapshotPicker("Twin_DiffBefore", "SelectedBefore", 0, new Thickness(0, 0, 8, 0)));
        pickers.Children.Add(CreateSnapshotPicker("Twin_DiffAfter", "SelectedAfter", 1, new Thickness(8, 0, 0, 0)));

        var snapshots = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TwinSnapshotRow>((row, _) => BuildSnapshotItem())
        };
        snapshots.Bind(ItemsControl.ItemsSourceProperty, new Binding("SnapshotRows"));

        // Inside the card the pickers come first, then the diff summary, then the full snapshot
        // list.
        return CreateCard("HasWorkspace", "ContentBackground", 12, CreateSectionTitle("Twin_Snapshots"), pickers, CreateDiffPanel(), snapshots);
    }

    private Border CreateDiffPanel()
    {
        var diffBorder = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12) };
        // IsNotNull hides the whole panel while Diff is null, so the inner bindings to Diff
        // members show nothing until a diff exists.
        diffBorder.Bind(Visual.IsVisibleProperty, new Binding("Diff") { Converter = ObjectConverters.IsNotNull });
        BindResource(diffBorder, Border.BackgroundProperty, "SurfaceSubtle");

        var panel = new StackPanel { Spacing = 8 };
        // From here down, paths such as BeforeDisplay and FileDelta are read from the Diff object,
        // not from the page's view model.
        panel.Bind(StyledElement.DataContextProperty, new Binding("Diff"));

        var diffOf = new Run();
        BindResource(diffOf, Run.TextProperty, "Twin_DiffOf");
        var before = new Run { FontWeight = FontWeight.SemiBold };
        before.Bind(Run.TextProperty, new Binding("BeforeDisplay"));
        var after = new Run { FontWeight = FontWeight.SemiBold };
        after.Bind(Run.TextProperty, new Binding("AfterDisplay"));

        // The title is assembled from runs as the localised prefix, then the before name, an arrow
        // and the after name, each separated by one space. Only the two names are bold.
        var title = new TextBlock();
        // The null-forgiving operator states that Inlines is non-null on a new TextBlock. The
        // later Add calls rely on the same instance.
        title.Inlines!.Add(diffOf);
        title.Inlines.Add(" ");
        title.Inlines.Add(before);
        title.Inlines.Add(" ");
        title.Inlines.Add(new Run("→"));
        title.Inlines.Add(" ");
        title.Inlines.Add(after);
        panel.Children.Add(title);

        // One row of five delta figures. The label keys are reused from the live stats, so each
        // delta reads with the same wording as the figure it changes.
        var deltas = new UniformGrid { Columns = 5 };
        deltas.Children.Add(CreateDeltaStat("FileDelta", "Twin_Files"));
        deltas.Children.Add(CreateDeltaStat("EntityDelta", "Twin_EntityMentions"));
        deltas.Children.Add(CreateDeltaStat("EntityDistinctDelta", "Twin_DistinctEntities"));
        deltas.Children.Add(CreateDeltaStat("RelationDelta", "Twin_Relations"));
        deltas.Children.Add(CreateDeltaStat("EmbeddingDelta", "Twin_Embeddings"));
        panel.Children.Add(deltas);

        var changes = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 8, 0, 0) };
        // The match predicate `_ => true` accepts any item type, so this template is used for
        // every entry in the bound list.
        changes.Children.Add(CreateChangeList("Twin_EntityLabelChanges", "EntityLabelDeltas", 0, new Thickness(0, 0, 8, 0),
            new FuncDataTemplate(_ => true, (item, _) => BuildEntityLabelDeltaItem())));
        changes.Children.Add(CreateChangeList("Twin_PredicateChanges", "RelationPredicateDeltas", 1, new Thickness(8, 0, 0, 0),
            new FuncDataTemplate(_ => true, (item, _) => BuildPredicateDeltaItem())));
        panel.Children.Add(changes);

        diffBorder.Child = panel;
        return diffBorder;
    }

    /// <summary>
    /// Both pickers list the same SnapshotRows and show each row's Display text. The TwoWay
    /// selection writes the user's choice back to the property named by selectedPath, and changes
    /// made by the view model move the picker.
    /// </summary>
    private static StackPanel CreateSnapshotPicker(string labelKey, string selectedPath, int column, Thickness margin)
    {
        var panel = new StackPanel { Spacing = 4, Margin = margin };
        Grid.SetColumn(panel, column);
        panel.Children.Add(CreateResourceText(labelKey, 11, "TextSecondary"));

        var picker = new ComboBox
        {
            DisplayMemberBinding = new Binding("Display"),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        picker.Bind(ItemsControl.ItemsSourceProperty, new Binding("SnapshotRows"));
        picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        panel.Children.Add(picker);
        return panel;
    }

    /// <summary>
    /// itemTemplate is supplied by the caller, so each list can render its own item type while
    /// sharing the header-and-list layout.
    /// </summary>
    private static StackPanel CreateChangeList(string headerKey, string itemsPath, int column, Thickness margin, IDataTemplate itemTemplate)
    {
        var panel = new StackPanel { Spacing = 4, Margin = margin };
        Grid.SetColumn(panel, column);
        // A null foreground key leaves the header in the inherited text colour instead of binding
        // a resource brush.
        panel.Children.Add(CreateResourceText(headerKey, 11, null, FontWeight.SemiBold));

        var list = new ItemsControl { ItemTemplate = itemTemplate };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        panel.Children.Add(list);
        return panel;
    }

    /// <summary>
    /// Children are stacked in argument order. visibilityPath is a plain binding path, so callers
    /// can pass a negated path such as "!HasWorkspace".
    /// </summary>
    private static Border CreateCard(string visibilityPath, string backgroundKey, double spacing, params Control[] children)
    {
        var content = new StackPanel { Spacing = spacing };
        foreach (var child in children)
        {
            content.Children.Add(child);
        }

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = content
        };
        card.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        BindResource(card, Border.BackgroundProperty, backgroundKey);
        BindResource(card, Border.BorderBrushProperty, "BorderDefault");
        return card;
    }

    /// <summary>
    /// The large accent number sits above a small label. The right margin of 12 keeps neighbouring
    /// grid cells apart.
    /// </summary>
    private static StackPanel CreateLiveStat(string valuePath, string labelKey)
    {
        var cell = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 12, 6) };

        var value = new TextBlock { FontSize = 22, FontWeight = FontWeight.Bold };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        BindResource(value, TextBlock.ForegroundProperty, "AccentBlue");
        cell.Children.Add(value);

        cell.Children.Add(CreateResourceText(labelKey, 11, "TextSecondary"));
        return cell;
    }

    /// <summary>
    /// The value text shows whatever the diff property holds, so any sign or formatting of the
    /// delta comes from the bound value itself.
    /// </summary>
    private static StackPanel CreateDeltaStat(string valuePath, string labelKey)
    {
        var cell = new StackPanel();

        var value = new TextBlock { FontWeight = FontWeight.Bold, FontSize = 16 };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        cell.Children.Add(value);

        cell.Children.Add(CreateResourceText(labelKey, 10, "TextMuted"));
        return cell;
    }

    /// <summary>
    /// The label and the count are separated by three spaces in total: a string inline, a one-space
    /// Run and another string inline. For example, "Routines" and 4 render as "Routines   4".
    /// </summary>
    private static TextBlock CreateCountLine(string labelKey, string countPath)
    {
        var label = new Run();
        BindResource(label, Run.TextProperty, labelKey);
        var count = new Run { FontWeight = FontWeight.Bold };
        count.Bind(Run.TextProperty, new Binding(countPath));

        var line = new TextBlock();
        line.Inlines!.Add(label);
        line.Inlines.Add(" ");
        line.Inlines.Add(new Run(" "));
        line.Inlines.Add(" ");
        line.Inlines.Add(count);
        return line;
    }

    private static TextBlock CreateSectionTitle(string textKey)
    {
        return CreateResourceText(textKey, 14, "TextPrimary", FontWeight.SemiBold);
    }

    /// <summary>
    /// When fontWeight is null the TextBlock keeps its default weight, and when foregroundKey is
    /// null it keeps the inherited foreground.
    /// </summary>
    private static TextBlock CreateResourceText(string textKey, double fontSize, string? foregroundKey = null, FontWeight? fontWeight = null)
    {
        var text = new TextBlock { FontSize = fontSize };
        BindResource(text, TextBlock.TextProperty, textKey);
        if (fontWeight is { } weight)
        {
            text.FontWeight = weight;
        }
        if (foregroundKey is not null)
        {
            BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        }
        return text;
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // GetResourceObservable searches the resource tree upward from the target and publishes a
        // new value when the resource changes. This lets bindings made before the element joins
        // the tree resolve once it is attached.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
