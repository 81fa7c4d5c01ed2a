using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Joins the BMD page's code-built layout to its item builders.</summary>
public partial class BmdPage
{
    private void InitializeComponent() => Populate(this);

    private static Panel BuildConnectionsPanel() => new WrapPanel();
    private static Control BuildExtractorEditor() => (Control)PageBuilders.BuildExtractorCard(null!);
    private static Control BuildAliasEditor() => (Control)PageBuilders.BuildAliasRow(null!);
}
