/*
 * Re-renders the control's Text into blocks with _suppressChange raised, then moves focus to the
 * last block that has an editor.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Synenia.App.Avalonia.Controls;
using Material.Icons;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

public partial class WysiwygEditorControl : UserControl
{
    private void RenderTextAndFocusLastBlock()
    {
        _suppressChange = true;
        ParseAndRender(Text);
        _suppressChange = false;

        if (_blocks.Count > 0)
        {
            // Blocks whose Editor is null are skipped; if none has one, the null-conditional calls
            // leave focus unchanged.
            var lastBlock = _blocks.LastOrDefault(b => b.Editor != null)?.Editor;
            lastBlock?.Focus();
        }
    }
}
