namespace Synenia.App.Core.Models;

/// <summary>A canvas board: cards placed on a plane.</summary>
public class CanvasDocument
{
    public List<CanvasCard> Cards { get; set; } = new();
}

/// <summary>One card of a canvas board; a card may link to a project file.</summary>
public class CanvasCard
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 240;
    public double Height { get; set; } = 120;
    public string Text { get; set; } = "";
    public string? LinkedFilePath { get; set; }
}
