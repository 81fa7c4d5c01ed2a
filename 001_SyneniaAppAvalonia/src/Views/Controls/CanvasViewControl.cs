/*
 * Draws a canvas document as bordered text cards placed absolutely inside a scrollable Canvas.
 * Each SetCanvas call rebuilds every child, shifts the cards so the smallest x and y sit at the
 * origin, and sizes the canvas to the furthest card edge so the scroll viewer knows the extent.
 * GetCanvasDocument returns the last document passed in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views.Controls;

/// <summary>Shows a canvas board's cards at their positions; double-clicking a linked card raises CardLinkActivated.</summary>
public class CanvasViewControl : UserControl
{
    private readonly Canvas _canvas = new();
    /// <summary>
    /// Starts empty so GetCanvasDocument never returns null before SetCanvas runs.
    /// </summary>
    private CanvasDocument _document = new();

    public event Action<CanvasCard>? CardLinkActivated;

    public CanvasViewControl() => Content = new ScrollViewer { HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = _canvas };

    public void SetCanvas(CanvasDocument document)
    {
        _document = document;
        // Old borders and their DoubleTapped handlers are dropped before the rebuild.
        _canvas.Children.Clear();
        // Positions may be negative: the cards are placed relative to the smallest x and y.
        var left = document.Cards.Count == 0 ? 0 : document.Cards.Min(c => c.X);
        var top = document.Cards.Count == 0 ? 0 : document.Cards.Min(c => c.Y);
        // Groups are drawn first, beneath the cards they hold, and see-through with their label.
        foreach (var card in document.Cards.OrderBy(c => c.Type != "group"))
        {
            // The shown text is the first non-null of Text, LinkedFilePath, Url and Label.
            var border = new Border
            {
                Width = card.Width,
                Height = card.Height,
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = card.Text ?? card.LinkedFilePath ?? card.Url ?? card.Label, TextWrapping = TextWrapping.Wrap },
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
            };
            if (card.Type != "group") border[!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground");
            // Double-tapping any card, group or not, raises the event with that card.
            border.DoubleTapped += (_, _) => CardLinkActivated?.Invoke(card);
            Canvas.SetLeft(border, card.X - left);
            Canvas.SetTop(border, card.Y - top);
            _canvas.Children.Add(border);
        }
        // For example, cards at x = -50 (width 100) and x = 200 (width 80) give left = -50 and
        // width = 280 - (-50) = 330.
        _canvas.Width = document.Cards.Count == 0 ? 0 : document.Cards.Max(c => c.X + c.Width) - left;
        _canvas.Height = document.Cards.Count == 0 ? 0 : document.Cards.Max(c => c.Y + c.Height) - top;
    }

    public CanvasDocument GetCanvasDocument() => _document;
}
