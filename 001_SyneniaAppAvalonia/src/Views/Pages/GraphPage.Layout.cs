/*
 * Builds the graph page's whole interface in code. A root Grid stacks the graph canvas, an
 * empty-state message, a bottom-left zoom bar, a toggle button and a scrollable settings panel on
 * the right. Each named control is registered in a NameScope and kept in a field, so the page's
 * event handlers can read its values. Text, brushes and tooltips are bound to resource keys
 * through WithResource rather than set once. Most visibility comes from bindings, either to
 * Sidebar.IsProjectOpen on the data context or to a toggle's IsChecked.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Synenia.App.Avalonia.Views.Controls;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class GraphPage : UserControl
{
    /// <summary>
    /// Each of these is assigned only inside InitializeComponent; before that call they hold null
    /// despite the non-nullable type.
    /// </summary>
    private GraphViewControl GraphView = null!;
    private ToggleButton PanelToggle = null!;
    private Border IndexHintBanner = null!;
    private TextBlock IndexHintText = null!;
    private ComboBox LayoutCombo = null!;
    private TextBox SearchBox = null!;
    private TextBlock SearchResultLabel = null!;
    private ComboBox AlgorithmCombo = null!;
    private StackPanel ShortestPathPanel = null!;
    private TextBox PathFromBox = null!;
    private TextBox PathToBox = null!;
    private StackPanel NeighborsPanel = null!;
    private TextBox NeighborsStartBox = null!;
    private TextBlock MaxDistanceLabel = null!;
    private Slider MaxDistanceSlider = null!;
    private TextBlock AlgorithmResultLabel = null!;
    private CheckBox IncludeOrphansCheckBox = null!;
    private CheckBox IncludeIntegrationSourcesCheckBox = null!;
    private CheckBox IncludeEntityEdgesCheckBox = null!;
    private TextBlock MinEntityWeightLabel = null!;
    private Slider MinEntityWeightSlider = null!;
    private CheckBox IncludeSimilarityEdgesCheckBox = null!;
    private TextBlock MinSimilarityLabel = null!;
    private Slider MinSimilaritySlider = null!;
    private CheckBox IncludeRelationEdgesCheckBox = null!;
    private TextBox PredicateFilterBox = null!;
    private CheckBox IncludeTagEdgesCheckBox = null!;
    private TextBlock MinTagWeightLabel = null!;
    private Slider MinTagWeightSlider = null!;
    private TextBlock NodeSizeLabel = null!;
    private Slider NodeSizeSlider = null!;
    private TextBlock LabelOpacityLabel = null!;
    private Slider LabelOpacitySlider = null!;
    private Slider RepulsionSlider = null!;
    private Slider AttractionSlider = null!;
    private TextBlock GraphStatusText = null!;

    /// <summary>
    /// These delegate straight to the canvas, so they depend on GraphView having been created by
    /// InitializeComponent.
    /// </summary>
    private void ZoomInClick(object? s, RoutedEventArgs e) => GraphView.CenterZoomIn();
    private void ZoomOutClick(object? s, RoutedEventArgs e) => GraphView.CenterZoomOut();
    private void FitToViewClick(object? s, RoutedEventArgs e) => GraphView.FitToView();

    /// <summary>
    /// The local Named helper both sets Name and registers the control in the scope. The scope is
    /// attached to the page and completed only after every control has been registered. NamedSlider
    /// turns on snapping only when a step is given: MaxDistanceSlider (1 to 6, step 1) yields whole
    /// numbers only, while AttractionSlider passes null and moves continuously. The combo boxes set
    /// SelectedIndex inside BeginInit/EndInit, which lets an index chosen before the items are
    /// added take effect once they exist.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        TextBlock ValueLabel(string name, string text)
        {
            var label = Named(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold }, name);
            return WithResource(label, TextBlock.ForegroundProperty, "TextPrimary");
        }

        Slider NamedSlider(string name, double minimum, double maximum, double value, double? tick,
            EventHandler<RangeBaseValueChangedEventArgs> handler)
        {
            var slider = Named(new Slider { Minimum = minimum, Maximum = maximum, Value = value }, name);
            if (tick is double step)
            {
                slider.TickFrequency = step;
                slider.IsSnapToTickEnabled = true;
            }
            slider.ValueChanged += handler;
            return slider;
        }

        CheckBox EdgeCheckBox(string name, string key, bool isChecked, EventHandler<RoutedEventArgs> handler)
        {
            var box = WithResource(Named(new CheckBox(), name), ContentControl.ContentProperty, key);
            box.IsChecked = isChecked;
            box.Click += handler;
            box.FontSize = 12;
            return box;
        }

        TextBox QueryBox(string name, string watermarkKey)
        {
            var box = Named(new TextBox { FontSize = 11 }, name);
            return WithResource(box, TextBox.WatermarkProperty, watermarkKey);
        }

        var root = new Grid();
        Content = root;

        GraphView = Named(new GraphViewControl(), "GraphView");
        root.Children.Add(GraphView);

        // Shown while no project is open
        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            Margin = new Thickness(32)
        };
        emptyState.Bind(IsVisibleProperty, new Binding("!Sidebar.IsProjectOpen"));
        var emptyIcon = MutedIcon(MaterialIconKind.Graph, 48);
        emptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState.Children.Add(emptyIcon);
        emptyState.Children.Add(WithResource(new TextBlock
        {
            Text = "No project open",
            FontFamily = new FontFamily("Georgia, Liberation Serif, serif"),
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        }, TextBlock.ForegroundProperty, "TextPrimary"));
        emptyState.Children.Add(WithResource(new TextBlock
        {
            Text = "Open a project to see its WikiLink graph.",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 320,
            TextWrapping = TextWrapping.Wrap
        }, TextBlock.ForegroundProperty, "TextSecondary"));
        root.Children.Add(emptyState);

        // Zoom controls
        var zoomBar = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 0, 16),
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        zoomBar.Bind(IsVisibleProperty, new Binding("Sidebar.IsProjectOpen"));
        zoomBar.Children.Add(ZoomBarButton("Graph_ZoomIn", MaterialIconKind.MagnifyPlus, ZoomInClick));
        zoomBar.Children.Add(ZoomBarButton("Graph_ZoomOut", MaterialIconKind.MagnifyMinus, ZoomOutClick));
        zoomBar.Children.Add(ZoomBarButton("Graph_FitToView", MaterialIconKind.FitToScreen, FitToViewClick));
        root.Children.Add(zoomBar);

        PanelToggle = Named(new ToggleButton
        {
            IsChecked = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 16, 16, 0),
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Content = MutedIcon(MaterialIconKind.Tune, 14)
        }, "PanelToggle");
        PanelToggle.Bind(IsVisibleProperty, new Binding("Sidebar.IsProjectOpen"));
        WithResource(PanelToggle, ToolTip.TipProperty, "Graph_TogglePanel");
        WithResource(PanelToggle, TemplatedControl.BackgroundProperty, "CardBackground");
        WithResource(PanelToggle, TemplatedControl.BorderBrushProperty, "BorderDefault");
        root.Children.Add(PanelToggle);

        // Settings panel
        var panelContent = new StackPanel { Margin = new Thickness(14, 12, 14, 12), Spacing = 8 };
        var panel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 52, 16, 16),
            Width = 240,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            BoxShadow = BoxShadows.Parse("0 2 12 0 #25000000"),
            Child = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0),
                Content = panelContent
            }
        };
        panel.Bind(IsVisibleProperty, new Binding(nameof(ToggleButton.IsChecked)) { Source = PanelToggle });
        WithResource(panel, Border.BackgroundProperty, "CardBackground");
        WithResource(panel, Border.BorderBrushProperty, "BorderDefault");
        root.Children.Add(panel);

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        var title = new TextBlock
        {
            FontFamily = new FontFamily("Georgia, Liberation Serif, serif"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        WithResource(title, TextBlock.ForegroundProperty, "TextPrimary");
        WithResource(title, TextBlock.TextProperty, "Graph_Title");
        header.Children.Add(title);
        var reindexButton = HeaderButton("Graph_Reindex", MaterialIconKind.DatabaseRefresh, ReindexClick);
        reindexButton.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(reindexButton, 1);
        header.Children.Add(reindexButton);
        var recalculateButton = HeaderButton("Graph_Recalculate", MaterialIconKind.Refresh, RefreshGraph_Click);
        Grid.SetColumn(recalculateButton, 2);
        header.Children.Add(recalculateButton);
        panelContent.Children.Add(header);

        IndexHintText = Named(new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap }, "IndexHintText");
        WithResource(IndexHintText, TextBlock.ForegroundProperty, "TextSecondary");
        WithResource(IndexHintText, TextBlock.TextProperty, "Graph_IndexHint");
        IndexHintBanner = Named(new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(4),
            Child = IndexHintText
        }, "IndexHintBanner");
        WithResource(IndexHintBanner, Border.BackgroundProperty, "SurfaceC");
        WithResource(IndexHintBanner, Border.BorderBrushProperty, "BorderDefault");
        panelContent.Children.Add(IndexHintBanner);

        // Layout
        var layoutSection = new StackPanel { Spacing = 3 };
        layoutSection.Children.Add(SectionHeader("Graph_Layout"));
        LayoutCombo = Named(new ComboBox(), "LayoutCombo");
        LayoutCombo.BeginInit();
        LayoutCombo.SelectedIndex = 0;
        LayoutCombo.SelectionChanged += LayoutChanged;
        LayoutCombo.FontSize = 11;
        LayoutCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        LayoutCombo.Items.Add(ComboItem("Graph_LayoutForce"));
        LayoutCombo.Items.Add(ComboItem("Graph_LayoutLayered"));
        LayoutCombo.EndInit();
        layoutSection.Children.Add(LayoutCombo);
        panelContent.Children.Add(layoutSection);

        // Search
        var searchSection = new StackPanel { Spacing = 4 };
        SearchBox = Named(new TextBox(), "SearchBox");
        WithResource(SearchBox, TextBox.WatermarkProperty, "Graph_SearchWatermark");
        SearchBox.FontSize = 12;
        SearchBox.KeyUp += SearchBoxKeyUp;
        SearchBox.TextChanged += SearchTextChanged;
        searchSection.Children.Add(SearchBox);
        SearchResultLabel = Named(new TextBlock { FontSize = 10 }, "SearchResultLabel");
        WithResource(SearchResultLabel, TextBlock.ForegroundProperty, "TextMuted");
        SearchResultLabel.Text = "";
        searchSection.Children.Add(SearchResultLabel);
        panelContent.Children.Add(searchSection);

        // Algorithms
        var algorithmSection = new StackPanel { Spacing = 6 };
        algorithmSection.Children.Add(SectionHeader("Graph_Algorithms"));
        AlgorithmCombo = Named(new ComboBox(), "AlgorithmCombo");
        AlgorithmCombo.BeginInit();
        AlgorithmCombo.SelectedIndex = 0;
        AlgorithmCombo.SelectionChanged += AlgorithmChanged;
        AlgorithmCombo.FontSize = 11;
        AlgorithmCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        AlgorithmCombo.Items.Add(ComboItem("Graph_AlgoNone"));
        AlgorithmCombo.Items.Add(ComboItem("Graph_AlgoShortestPath"));
        AlgorithmCombo.Items.Add(ComboItem("Graph_AlgoNeighbors"));
        AlgorithmCombo.Items.Add(ComboItem("Graph_AlgoComponents"));
        AlgorithmCombo.Items.Add(ComboItem("Graph_AlgoHubs"));
        AlgorithmCombo.EndInit();
        algorithmSection.Children.Add(AlgorithmCombo);

        ShortestPathPanel = Named(new StackPanel { Spacing = 4, IsVisible = false }, "ShortestPathPanel");
        PathFromBox = QueryBox("PathFromBox", "Graph_PathFrom");
        ShortestPathPanel.Children.Add(PathFromBox);
        PathToBox = QueryBox("PathToBox", "Graph_PathTo");
        ShortestPathPanel.Children.Add(PathToBox);
        ShortestPathPanel.Children.Add(SecondaryButton("Graph_RunQuery", RunShortestPathClick, new Thickness(6, 3, 6, 3), 11));
        algorithmSection.Children.Add(ShortestPathPanel);

        NeighborsPanel = Named(new StackPanel { Spacing = 4, IsVisible = false }, "NeighborsPanel");
        NeighborsStartBox = QueryBox("NeighborsStartBox", "Graph_NeighborsStart");
        NeighborsPanel.Children.Add(NeighborsStartBox);
        MaxDistanceLabel = ValueLabel("MaxDistanceLabel", "2");
        NeighborsPanel.Children.Add(ValueRow("Graph_MaxDistance", MaxDistanceLabel));
        MaxDistanceSlider = NamedSlider("MaxDistanceSlider", 1, 6, 2, 1, MaxDistanceChanged);
        NeighborsPanel.Children.Add(MaxDistanceSlider);
        NeighborsPanel.Children.Add(SecondaryButton("Graph_RunQuery", RunNeighborsClick, new Thickness(6, 3, 6, 3), 11));
        algorithmSection.Children.Add(NeighborsPanel);

        AlgorithmResultLabel = Named(new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap }, "AlgorithmResultLabel");
        WithResource(AlgorithmResultLabel, TextBlock.ForegroundProperty, "TextMuted");
        AlgorithmResultLabel.Text = "";
        algorithmSection.Children.Add(AlgorithmResultLabel);
        panelContent.Children.Add(algorithmSection);

        // Filters
        var filterSection = new StackPanel { Spacing = 4 };
        IncludeOrphansCheckBox = EdgeCheckBox("IncludeOrphansCheckBox", "Graph_ShowOrphans", true, FilterChanged);
        filterSection.Children.Add(IncludeOrphansCheckBox);
        IncludeIntegrationSourcesCheckBox = EdgeCheckBox("IncludeIntegrationSourcesCheckBox", "Graph_IncludeIntegrationSources", false, IntegrationSourcesChanged);
        filterSection.Children.Add(IncludeIntegrationSourcesCheckBox);

        IncludeEntityEdgesCheckBox = EdgeCheckBox("IncludeEntityEdgesCheckBox", "Graph_EntityEdges", true, EntityEdgesChanged);
        filterSection.Children.Add(IncludeEntityEdgesCheckBox);
        var entityOptions = OptionsFor(IncludeEntityEdgesCheckBox);
        MinEntityWeightLabel = ValueLabel("MinEntityWeightLabel", "2");
        entityOptions.Children.Add(ValueRow("Graph_MinEntityWeight", MinEntityWeightLabel));
        MinEntityWeightSlider = NamedSlider("MinEntityWeightSlider", 1, 10, 2, 1, MinEntityWeightChanged);
        entityOptions.Children.Add(MinEntityWeightSlider);
        filterSection.Children.Add(entityOptions);

        IncludeSimilarityEdgesCheckBox = EdgeCheckBox("IncludeSimilarityEdgesCheckBox", "Graph_SimilarityEdges", true, SimilarityEdgesChanged);
        filterSection.Children.Add(IncludeSimilarityEdgesCheckBox);
        var similarityOptions = OptionsFor(IncludeSimilarityEdgesCheckBox);
        MinSimilarityLabel = ValueLabel("MinSimilarityLabel", "0.60");
        similarityOptions.Children.Add(ValueRow("Graph_MinSimilarity", MinSimilarityLabel));
        MinSimilaritySlider = NamedSlider("MinSimilaritySlider", 0.3, 0.95, 0.6, 0.05, MinSimilarityChanged);
        similarityOptions.Children.Add(MinSimilaritySlider);
        filterSection.Children.Add(similarityOptions);

        IncludeRelationEdgesCheckBox = EdgeCheckBox("IncludeRelationEdgesCheckBox", "Graph_RelationEdges", true, RelationEdgesChanged);
        filterSection.Children.Add(IncludeRelationEdgesCheckBox);
        var relationOptions = OptionsFor(IncludeRelationEdgesCheckBox);
        relationOptions.Children.Add(FieldLabel("Graph_RelationPredicate"));
        PredicateFilterBox = QueryBox("PredicateFilterBox", "Graph_RelationAny");
        PredicateFilterBox.KeyUp += PredicateFilterKeyUp;
        relationOptions.Children.Add(PredicateFilterBox);
        filterSection.Children.Add(relationOptions);

        IncludeTagEdgesCheckBox = EdgeCheckBox("IncludeTagEdgesCheckBox", "Graph_TagEdges", true, TagEdgesChanged);
        filterSection.Children.Add(IncludeTagEdgesCheckBox);
        var tagOptions = OptionsFor(IncludeTagEdgesCheckBox);
        MinTagWeightLabel = ValueLabel("MinTagWeightLabel", "2");
        tagOptions.Children.Add(ValueRow("Graph_MinTagWeight", MinTagWeightLabel));
        MinTagWeightSlider = NamedSlider("MinTagWeightSlider", 1, 10, 2, 1, MinTagWeightChanged);
        tagOptions.Children.Add(MinTagWeightSlider);
        filterSection.Children.Add(tagOptions);
        panelContent.Children.Add(filterSection);

        // Appearance and forces
        var appearanceSection = new StackPanel { Spacing = 6 };

        var nodeSizeGroup = new StackPanel { Spacing = 2 };
        NodeSizeLabel = ValueLabel("NodeSizeLabel", "6");
        nodeSizeGroup.Children.Add(ValueRow("Graph_NodeSize", NodeSizeLabel));
        NodeSizeSlider = NamedSlider("NodeSizeSlider", 3, 14, 6, 1, NodeSizeChanged);
        nodeSizeGroup.Children.Add(NodeSizeSlider);
        appearanceSection.Children.Add(nodeSizeGroup);

        var labelOpacityGroup = new StackPanel { Spacing = 2 };
        LabelOpacityLabel = ValueLabel("LabelOpacityLabel", "95%");
        labelOpacityGroup.Children.Add(ValueRow("Graph_LabelOpacity", LabelOpacityLabel));
        LabelOpacitySlider = NamedSlider("LabelOpacitySlider", 0, 100, 95, 5, LabelOpacityChanged);
        labelOpacityGroup.Children.Add(LabelOpacitySlider);
        appearanceSection.Children.Add(labelOpacityGroup);

        var repulsionGroup = new StackPanel { Spacing = 2 };
        repulsionGroup.Children.Add(FieldLabel("Graph_Repulsion"));
        RepulsionSlider = NamedSlider("RepulsionSlider", 1000, 15000, 5000, 500, ForcesChanged);
        repulsionGroup.Children.Add(RepulsionSlider);
        appearanceSection.Children.Add(repulsionGroup);

        var attractionGroup = new StackPanel { Spacing = 2 };
        attractionGroup.Children.Add(FieldLabel("Graph_Attraction"));
        AttractionSlider = NamedSlider("AttractionSlider", 0.001, 0.1, 0.01, null, ForcesChanged);
        attractionGroup.Children.Add(AttractionSlider);
        appearanceSection.Children.Add(attractionGroup);
        panelContent.Children.Add(appearanceSection);

        panelContent.Children.Add(SecondaryButton("Graph_Resimulate", ResimulateClick, new Thickness(8, 5, 8, 5), 12));

        GraphStatusText = Named(new TextBlock { FontSize = 10 }, "GraphStatusText");
        WithResource(GraphStatusText, TextBlock.ForegroundProperty, "TextMuted");
        var statusBar = new Border
        {
            Padding = new Thickness(0, 8, 0, 0),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = GraphStatusText
        };
        WithResource(statusBar, Border.BorderBrushProperty, "BorderDefault");
        panelContent.Children.Add(statusBar);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// The property follows the resource observable, so the value changes whenever the resource
    /// behind the key changes. The control itself is returned so calls can be chained.
    /// </summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>
    /// Icons are tinted with the TextMuted brush and are square, with size used for both width and
    /// height.
    /// </summary>
    private static MaterialIcon MutedIcon(MaterialIconKind kind, double size)
    {
        var icon = new MaterialIcon { Kind = kind, Width = size, Height = size };
        return WithResource(icon, TemplatedControl.ForegroundProperty, "TextMuted");
    }

    /// <summary>
    /// Builds the 32-pixel card-styled buttons of the zoom bar; the icon inside is 16 pixels.
    /// </summary>
    private static Button ZoomBarButton(string tipKey, MaterialIconKind kind, EventHandler<RoutedEventArgs> handler)
    {
        var button = new Button
        {
            Width = 32,
            Height = 32,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        button.Classes.Add("SyneniaIcon");
        button.Click += handler;
        WithResource(button, ToolTip.TipProperty, tipKey);
        WithResource(button, TemplatedControl.BackgroundProperty, "CardBackground");
        WithResource(button, TemplatedControl.BorderBrushProperty, "BorderDefault");
        button.Content = MutedIcon(kind, 16);
        return button;
    }

    /// <summary>
    /// These are smaller than the zoom buttons and set no background or border. All other look
    /// comes from the SyneniaIcon class.
    /// </summary>
    private static Button HeaderButton(string tipKey, MaterialIconKind kind, EventHandler<RoutedEventArgs> handler)
    {
        var button = new Button { Width = 22, Height = 22, Padding = new Thickness(2) };
        button.Classes.Add("SyneniaIcon");
        button.Click += handler;
        WithResource(button, ToolTip.TipProperty, tipKey);
        button.Content = MutedIcon(kind, 13);
        return button;
    }

    /// <summary>
    /// The button's caption is taken from the resource key. It stretches to the panel's width.
    /// </summary>
    private static Button SecondaryButton(string contentKey, EventHandler<RoutedEventArgs> handler, Thickness padding, double fontSize)
    {
        var button = new Button();
        button.Classes.Add("SyneniaSecondary");
        WithResource(button, ContentControl.ContentProperty, contentKey);
        button.Click += handler;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.Padding = padding;
        button.FontSize = fontSize;
        return button;
    }

    private static ComboBoxItem ComboItem(string key) =>
        WithResource(new ComboBoxItem(), ContentControl.ContentProperty, key);

    private static TextBlock SectionHeader(string key)
    {
        var header = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        WithResource(header, TextBlock.ForegroundProperty, "TextSecondary");
        return WithResource(header, TextBlock.TextProperty, key);
    }

    private static TextBlock FieldLabel(string key)
    {
        var label = WithResource(new TextBlock(), TextBlock.TextProperty, key);
        label.FontSize = 11;
        return WithResource(label, TextBlock.ForegroundProperty, "TextSecondary");
    }

    /// <summary>
    /// The field label fills the star column and the value label sits at the right in the Auto
    /// column. Because the passed label is added here, it must not already have a parent.
    /// </summary>
    private static Grid ValueRow(string key, TextBlock valueLabel)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(FieldLabel(key));
        Grid.SetColumn(valueLabel, 1);
        row.Children.Add(valueLabel);
        return row;
    }

    /// <summary>
    /// Returns an empty group that is shown only while the given check box is checked. The caller
    /// fills the group and places it right after that check box.
    /// </summary>
    private static StackPanel OptionsFor(CheckBox toggle)
    {
        var options = new StackPanel { Spacing = 2 };
        options.Bind(IsVisibleProperty, new Binding(nameof(CheckBox.IsChecked)) { Source = toggle });
        return options;
    }
}
