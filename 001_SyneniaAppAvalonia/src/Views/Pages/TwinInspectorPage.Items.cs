/*
 * Maps the item builders named by the twin inspector layout onto row builders, using the same
 * property-change row for both label and predicate deltas, and builds the sync-source row here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Item builders the layout names, mapped onto the row builders of the other fragments.</summary>
public partial class TwinInspectorPage
{
    private static Control BuildSnapshotItem() => BuildSnapshotRow();
    private static Control BuildEntityLabelDeltaItem() => BuildPropertyChangeRow();
    private static Control BuildPredicateDeltaItem() => BuildPropertyChangeRow();

    private static Control BuildSyncSourceItem()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var name = new TextBlock { FontSize = 11 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);
        var detail = new TextBlock { FontSize = 11 };
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The brush comes from a resource observable, so the detail text follows changes to the
        // TextMuted resource, such as a theme switch.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextMuted"));
        grid.Children.Add(detail);
        return grid;
    }
}
