/*
 * Builds the bridge connections page in code, binding every element by property or command name to
 * the data context. The create/edit panel and the query-log panel are always in the tree. They
 * show only while IsDialogOpen or IsQueryLogsOpen is true. The details text shows only when it is
 * not empty. Small helpers build the localized text blocks, command buttons and card-style panels
 * that the layout is made of.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Bridge connections page layout: header, empty state, the connection cards, the create/edit panel,
/// details and the query-log rows (the row as in BridgeConnectionsPage.axaml, which stays out of the build).</summary>
public partial class BridgeConnectionsPage
{
    private void InitializeComponent()
    {
        var empty = new StackPanel { Spacing = 4, Children = { BridgeText("Bridge_Empty", 16), BridgeText("Bridge_EmptyDesc", 12) } };
        empty.Bind(IsVisibleProperty, new Binding("!Connections.Count"));
        var cards = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ItemTemplates.BuildConnectionCard(null!)),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Connections"));
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("StatusMessage") };
        var details = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("DetailsText") };
        details.Bind(IsVisibleProperty, new Binding("DetailsText") { Converter = StringConverters.IsNotNullOrEmpty });

        var dialog = BridgePanel("IsDialogOpen",
            BridgeTitle("Bridge_NewConnectionTitle", ObjectConverters.IsNull),
            BridgeTitle("Bridge_EditConnectionTitle", ObjectConverters.IsNotNull),
            BridgeText("Bridge_NameLabel", 12),
            new TextBox { [!TextBox.TextProperty] = new Binding("DialogName") { Mode = BindingMode.TwoWay }, [!TextBox.WatermarkProperty] = new DynamicResourceExtension("Bridge_NameWatermark") },
            BridgeText("Bridge_Description", 12),
            new TextBox { [!TextBox.TextProperty] = new Binding("DialogDescription") { Mode = BindingMode.TwoWay }, [!TextBox.WatermarkProperty] = new DynamicResourceExtension("Bridge_DescriptionWatermark") },
            new CheckBox { [!ContentControl.ContentProperty] = new DynamicResourceExtension("Bridge_ReadOnlyMode"), [!CheckBox.IsCheckedProperty] = new Binding("DialogReadOnly") { Mode = BindingMode.TwoWay } },
            new CheckBox { [!ContentControl.ContentProperty] = new DynamicResourceExtension("Bridge_ConnectionActive"), [!CheckBox.IsCheckedProperty] = new Binding("DialogIsActive") { Mode = BindingMode.TwoWay } },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { BridgeButton("Common_Save", "SaveConnectionCommand"), BridgeButton("Common_Cancel", "CloseDialogCommand") } });

        var logs = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildQueryLogRow()) };
        logs.Bind(ItemsControl.ItemsSourceProperty, new Binding("QueryLogs"));
        var logsPanel = BridgePanel("IsQueryLogsOpen", BridgeText("Bridge_QueryLogs", 16), logs, BridgeButton("Common_Close", "CloseQueryLogsCommand"));

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(30, 20, 30, 20),
                Children =
                {
                    BridgeText("Nav_DatabaseBridge", 24), BridgeText("Bridge_Subtitle", 13),
                    BridgeButton("Bridge_NewConnection", "OpenCreateDialogCommand"), status, dialog, empty, cards, details, logsPanel,
                },
            },
        };
    }

    private static TextBlock BridgeText(string key, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(key));
        return text;
    }

    /// <summary>
    /// whenEditing turns EditingConnection into visibility. IsNull shows the new-connection title
    /// and IsNotNull the edit title, so exactly one of the pair is visible at a time.
    /// </summary>
    private static TextBlock BridgeTitle(string key, IValueConverter whenEditing)
    {
        var title = BridgeText(key, 16);
        title.Bind(IsVisibleProperty, new Binding("EditingConnection") { Converter = whenEditing });
        return title;
    }

    private static Button BridgeButton(string key, string command) =>
        new() { [!ContentControl.ContentProperty] = new DynamicResourceExtension(key), [!Button.CommandProperty] = new Binding(command) };

    /// <summary>
    /// The children are stacked inside a padded card, which shows only while the bound property
    /// named by visibleWhen is true.
    /// </summary>
    private static Border BridgePanel(string visibleWhen, params Control[] children)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.AddRange(children);
        var panel = new Border { Padding = new Thickness(16), Child = stack };
        panel.Classes.Add("SyneniaCard");
        panel.Bind(IsVisibleProperty, new Binding(visibleWhen));
        return panel;
    }

    /// <summary>One query-log row: time and type, the error if any, duration and rows.</summary>
    private static Control BuildQueryLogRow()
    {
        // A null format leaves the bound value unformatted.
        static TextBlock Text(string path, double size, string? format = null) =>
            new() { FontSize = size, [!TextBlock.TextProperty] = new Binding(path) { StringFormat = format } };
        var error = Text("ErrorMessage", 11);
        error.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("StatusDanger"));
        // The error line disappears when ErrorMessage is null or empty.
        error.Bind(IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        var rows = Text("ResultRows", 11, "{0} Zeilen");
        // The row count is hidden when ResultRows is null. The duration beside it is always shown,
        // in the Auto-width right column.
        rows.Bind(IsVisibleProperty, new Binding("ResultRows") { Converter = ObjectConverters.IsNotNull });
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var right = new StackPanel { Spacing = 2, Children = { Text("ExecutionTimeMs", 11, "{0}ms"), rows } };
        Grid.SetColumn(right, 1);
        grid.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { Text("Timestamp", 12, "{0:dd.MM.yyyy HH:mm:ss}"), Text("QueryType", 10) } }, error },
        });
        grid.Children.Add(right);
        return new Border { Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Child = grid };
    }
}
