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
    private CanvasDocument _document = new();

    public event Action<CanvasCard>? CardLinkActivated;

    public CanvasViewControl() => Content = new ScrollViewer { HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = _canvas };

    public void SetCanvas(CanvasDocument document)
    {
        _document = document;
        _canvas.Children.Clear();
        foreach (var card in document.Cards)
        {
            var border = new Border
            {
                Width = card.Width,
                Height = card.Height,
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = card.Text ?? card.LinkedFilePath, TextWrapping = TextWrapping.Wrap },
                [!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackground"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
            };
            border.DoubleTapped += (_, _) => CardLinkActivated?.Invoke(card);
            Canvas.SetLeft(border, card.X);
            Canvas.SetTop(border, card.Y);
            _canvas.Children.Add(border);
        }
        _canvas.Width = document.Cards.Count == 0 ? 0 : document.Cards.Max(c => c.X + c.Width);
        _canvas.Height = document.Cards.Count == 0 ? 0 : document.Cards.Max(c => c.Y + c.Height);
    }

    public CanvasDocument GetCanvasDocument() => _document;
}
