namespace Synenia.App.Core.Models;

/// <summary>One entry of the navigation rail.</summary>
public class NavigationItem
{
    public string Label { get; set; } = "";
    public string IconGlyph { get; set; } = "";
    public NavigationPage Page { get; set; }
    public bool IsBeta { get; set; }
}
