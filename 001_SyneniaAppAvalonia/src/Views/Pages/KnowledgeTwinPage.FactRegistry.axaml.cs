using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Referential knowledge management: fact registry, entity browsing, provenance.</summary>
public partial class KnowledgeTwinPage : UserControl
{
    /// <summary>
    /// InitializeComponent loads the paired XAML; bindings expect a KnowledgeTwinViewModel
    /// DataContext.
    /// </summary>
    public KnowledgeTwinPage() => InitializeComponent();
}
