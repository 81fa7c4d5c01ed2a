using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Synenia.App.Core.ViewModels;
using Synenia.App.Avalonia.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class MailPage : UserControl
{
    /// <summary>
    /// Heftet Dateien aus dem Dateisystem als Anhänge an den aktuellen Entwurf.
    /// </summary>
    private async void OnAttachClicked(object? sender, RoutedEventArgs e)
    {
        // Without a draft in the composer there is nothing to attach to.
        if (DataContext is not MailViewModel vm || vm.Composer is null)
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Anhänge auswählen",
            AllowMultiple = true,
        });
        foreach (var file in files)
        {
            // Picked items without a local path yield null or empty and are skipped, so only file
            // system paths become attachments.
            var path = file.TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
                vm.Composer.AddAttachment(path);
        }
    }

    /// <summary>
    /// Liest Auswahl + Caret aus dem Body-TextBox, wendet die Markdown-Transformation
    /// an und überträgt das Ergebnis zurück in den Body (über die TwoWay-Bindung).
    /// </summary>
    private void ApplyTransform(System.Func<string, string> transform)
    {
        var box = BodyBox;
        var composer = Composer;
        if (box is null || composer is null)
            return;

        var text = box.Text ?? string.Empty;
        // Min and Max normalise a backwards selection, so start never exceeds end.
        var start = System.Math.Min(box.SelectionStart, box.SelectionEnd);
        var end = System.Math.Max(box.SelectionStart, box.SelectionEnd);
        if (start < 0) start = 0;
        // Clamping keeps Substring and the range slices within the current text.
        if (end > text.Length) end = text.Length;

        var selection = text.Substring(start, end - start);
        var replacement = transform(selection);
        // The body is rebuilt from the text before the selection, the replacement and the text
        // after it. For example, "abc" with "b" selected and bold applied becomes "a**b**c", and
        // the caret lands at 1 + 5 = 6.
        composer.BodyMarkdown = text[..start] + replacement + text[end..];
        // Cursor hinter das Ersetzte setzen, damit Weiterschreiben direkt anschließt.
        box.CaretIndex = start + replacement.Length;
    }

    /// <summary>Fügt einen Snippet-Vorlagentext an der aktuellen Cursorposition ein.</summary>
    private void InsertAtCaret(string snippet)
    {
        var box = BodyBox;
        var composer = Composer;
        if (box is null || composer is null || string.IsNullOrEmpty(snippet))
            return;

        var text = box.Text ?? string.Empty;
        // The caret is clamped into the text so that slicing cannot throw.
        var caret = System.Math.Clamp(box.CaretIndex, 0, text.Length);
        composer.BodyMarkdown = text[..caret] + snippet + text[caret..];
        box.CaretIndex = caret + snippet.Length;
    }
}
