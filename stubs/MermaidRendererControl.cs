// Stands in for the Mermaid diagram renderer (a JavaScript rendering engine not available here):
// it shows the diagram source as monospace text.
using Avalonia.Controls;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

/// <summary>Plain stand-in for the Mermaid preview: shows the diagram source.</summary>
public class MermaidRendererControl : ContentControl
{
    private readonly SelectableTextBlock _text = new() { FontFamily = new FontFamily("Cascadia Code, JetBrains Mono, Consolas, monospace"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };

    public MermaidRendererControl() => Content = _text;

    public string Source
    {
        get => _text.Text ?? "";
        set => _text.Text = value;
    }
}
