namespace Synenia.App.Core.Services;

/// <summary>One command the palette can find and run.</summary>
public class CommandPaletteItem
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Keywords { get; set; }
    public string? Category { get; set; }
    public string? Icon { get; set; }
    public string? Shortcut { get; set; }
    public Action? Execute { get; set; }
}
