using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>SPARQL query page.</summary>
public class SparqlPage : UserControl
{
}
