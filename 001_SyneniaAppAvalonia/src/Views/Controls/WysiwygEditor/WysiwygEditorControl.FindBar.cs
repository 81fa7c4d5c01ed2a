/*
 * Adds find-in-note, [[link]] auto-complete and toolbar formatting shortcuts to the block editor.
 * Opening the find bar switches every block to its raw text box. RecomputeFindMatches then scans
 * each block's editor text into _findMatches, JumpToMatch selects one match, and
 * UpdateFindHighlights paints rectangles for all matches on a canvas overlay. _findIndex is shared
 * state: the counter, the stronger tint and stepping all read it, and measure events coalesce into
 * a single background repaint. Link auto-complete takes the text typed after the last "[[" before
 * the caret as a filter, lists matching file names as buttons, and rewrites the bracket with the
 * chosen name before re-serializing the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Abstractions;
using Markdig;
using Material.Icons;
using Material.Icons.Avalonia;
using Serilog;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor
{
    /// <summary>
    /// Block-based WYSIWYG editor. Each top-level markdown block is its own
    /// <see cref="EditableBlock"/>.
    /// </summary>
    public partial class WysiwygEditorControl : UserControl
    {
        private static readonly ILogger Logger = Log.ForContext<WysiwygEditorControl>();

        /// <summary>
        /// Static, so one pipeline is built once and shared by every instance of the control.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .Build();

        /// <summary>
        /// Defaults to one-way binding, so a binding that names no mode carries source changes into
        /// the control but not back out.
        /// </summary>
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<WysiwygEditorControl, string>(
                nameof(Text), "",
                defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<string> BasePathProperty =
            AvaloniaProperty.Register<WysiwygEditorControl, string>(nameof(BasePath), "");

        // Inline LaTeX math detection: $expr$ or \(expr\)
        private static readonly Regex _inlineMathRe =
            new Regex(@"\$[^\$\n]+?\$|\\\([^\)\n]+?\\\)", RegexOptions.Compiled);

        // Minimal per-language keyword lists for code block highlighting.
        private static readonly Dictionary<string, string[]> LanguageKeywords =
            new Dictionary<string, string[]>
            {
                ["csharp"] = new[] { "using", "namespace", "class", "public", "private", "protected", "internal", "static", "void", "int", "string", "bool", "var", "new", "return", "if", "else", "for", "foreach", "while", "try", "catch", "finally", "async", "await", "null", "true", "false", "this", "base" },
                ["cs"]     = new[] { "using", "namespace", "class", "public", "private", "protected", "internal", "static", "void", "int", "string", "bool", "var", "new", "return", "if", "else", "for", "foreach", "while", "try", "catch", "finally", "async", "await", "null", "true", "false", "this", "base" },
                ["javascript"] = new[] { "const", "let", "var", "function", "return", "if", "else", "for", "while", "class", "import", "export", "from", "async", "await", "new", "this", "null", "undefined", "true", "false", "try", "catch" },
                ["js"]     = new[] { "const", "let", "var", "function", "return", "if", "else", "for", "while", "class", "import", "export", "from", "async", "await", "new", "this", "null", "undefined", "true", "false", "try", "catch" },
                ["typescript"] = new[] { "const", "let", "var", "function", "return", "if", "else", "for", "while", "class", "import", "export", "from", "async", "await", "new", "this", "null", "undefined", "true", "false", "try", "catch", "interface", "type", "enum" },
                ["ts"]     = new[] { "const", "let", "var", "function", "return", "if", "else", "for", "while", "class", "import", "export", "from", "async", "await", "new", "this", "null", "undefined", "true", "false", "try", "catch", "interface", "type", "enum" },
                ["python"] = new[] { "def", "class", "import", "from", "return", "if", "elif", "else", "for", "while", "try", "except", "finally", "with", "as", "in", "not", "and", "or", "is", "None", "True", "False", "self", "async", "await", "yield", "lambda" },
                ["py"]     = new[] { "def", "class", "import", "from", "return", "if", "elif", "else", "for", "while", "try", "except", "finally", "with", "as", "in", "not", "and", "or", "is", "None", "True", "False", "self", "async", "await", "yield", "lambda" },
                ["html"]   = new[] { "div", "span", "class", "id", "style", "src", "href", "type", "script", "link", "meta", "body", "head", "html" },
                ["css"]    = new[] { "color", "background", "margin", "padding", "border", "display", "flex", "grid", "font", "width", "height", "position", "top", "left", "right", "bottom" },
                ["sql"]    = new[] { "SELECT", "FROM", "WHERE", "INSERT", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "TABLE", "INTO", "VALUES", "SET", "JOIN", "ON", "AND", "OR", "NOT", "NULL", "ORDER", "BY", "GROUP", "HAVING", "LIMIT" },
                ["bash"]   = new[] { "if", "then", "else", "fi", "for", "do", "done", "while", "echo", "exit", "return", "function", "export", "local", "source" },
                ["sh"]     = new[] { "if", "then", "else", "fi", "for", "do", "done", "while", "echo", "exit", "return", "function", "export", "local", "source" }
            };

        // ────── Toolbar handlers ──────
        private void OnBoldClick() => WrapSelection("**", "**");
        /// <summary>
        /// Each formatting handler wraps the current selection in the given prefix and suffix.
        /// </summary>
        private void OnItalicClick() => WrapSelection("*", "*");
        private void OnStrikethroughClick() => WrapSelection("~~", "~~");
        private void OnCodeClick() => WrapSelection("`", "`");
        /// <summary>
        /// The suffix carries the literal text "url" as the link target, so "word" becomes
        /// "[word](url)".
        /// </summary>
        private void OnLinkClick() => WrapSelection("[", "](url)");
        /// <summary>
        /// The heading handlers pass levels 1 to 3 only.
        /// </summary>
        private void OnH1Click() => ConvertToHeading(1);
        private void OnH2Click() => ConvertToHeading(2);
        private void OnH3Click() => ConvertToHeading(3);

        /// <summary>
        /// A repaint is queued instead of run here, so a burst of measure events costs one overlay
        /// pass.
        /// </summary>
        private void OnFindHighlightMeasured(object? sender, EventArgs e) => QueueFindHighlightRepaint();

        private void OnFindInputTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Every keystroke rebuilds the match list from scratch and selects the first match.
            RecomputeFindMatches(jumpToFirst: true);
        }

        private void OnFindCaseBtnClick(object? sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and only an explicit true makes the search case-sensitive;
            // null and false both ignore case.
            _findCaseSensitive = _findCaseBtn.IsChecked == true;
            RecomputeFindMatches(jumpToFirst: true);
        }

        private void OnFindPrevClick(object? sender, RoutedEventArgs e) => StepFindMatch(-1);
        private void OnFindNextClick(object? sender, RoutedEventArgs e) => StepFindMatch(1);
        private void OnFindCloseClick(object? sender, RoutedEventArgs e) => CloseFindBar();

        // ────── File-picker auto-complete for [[links]] ──────

        /// <summary>
        /// Detects whether the cursor is positioned inside an open [[ ]] bracket and shows
        /// the file-picker popup, or hides it if the cursor has left the bracket context.
        /// </summary>
        private void CheckLinkAutoComplete(TextBox tb)
        {
            string text = tb.Text ?? "";
            int cursor = tb.SelectionStart;
            // Math.Min keeps Substring in range if the caret index runs past the text.
            string before = text.Substring(0, Math.Min(cursor, text.Length));
            // Example: "see [[not" with the caret at the end gives openIdx 4 and the filter "not".
            // With "[[a]] b" the tail from openIdx contains "]]", so the popup is hidden.
            int openIdx = before.LastIndexOf("[[", StringComparison.Ordinal);

            // Bail if there's no open `[[` before the cursor, or if it has already
            // been committed (closed) earlier in the line.
            if (openIdx == -1 || before.Substring(openIdx).Contains("]]"))
            {
                HideLinkPopup();
                return;
            }

            // The filter starts right after the two brackets and may be empty, in which case the
            // popup lists every name.
            _linkFilter = before.Substring(openIdx + 2).ToLowerInvariant();
            ShowLinkPopup(tb);
        }

        private void ShowLinkPopup(TextBox anchorTextBox)
        {
            // With no popup, no list or no file names, the method returns without touching the
            // popup's visibility or the active flag.
            if (_linkPopup == null || _linkList == null || AvailableFileNames.Count == 0) return;

            _linkList.Children.Clear();

            // The list is cut to the first 15 matches, in the order AvailableFileNames gives them.
            var matching = AvailableFileNames
                .Where(f => string.IsNullOrEmpty(_linkFilter)
                            || f.Contains(_linkFilter, StringComparison.OrdinalIgnoreCase))
                .Take(15)
                .ToList();

            if (matching.Count == 0) { HideLinkPopup(); return; }

            foreach (var file in matching)
            {
                var btn = new Button
                {
                    HorizontalAlignment       = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
                    Padding                   = new Thickness(8, 5),
                    Background                = Brushes.Transparent,
                    BorderThickness           = new Thickness(0),
                    Cursor                    = new Cursor(StandardCursorType.Hand),
                    Content = new StackPanel
                    {
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        Spacing     = 6,
                        Children =
                        {
                            new MaterialIcon
                            {
                                Kind    = MaterialIconKind.Notebook,
                                Width   = 14,
                                Height  = 14
                            },
                            new TextBlock
                            {
                                Text              = file,
                                FontSize          = 12,
                                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
                            }
                        }
                    }
                };
                // The lambda captures this text box and this file name, so a click completes into
                // the box the popup was built for.
                btn.Click += (_, _) => InsertLinkCompletion(anchorTextBox, file);
                _linkList.Children.Add(btn);
            }

            // Position popup below the editor
            try
            {
                // The text box's bottom-left corner is mapped into this control's coordinates; the
                // popup is placed there through its margin, shifted 24 to the right.
                var pt = anchorTextBox.TranslatePoint(new Point(0, anchorTextBox.Bounds.Height), this);
                if (pt.HasValue)
                    _linkPopup.Margin = new Thickness(pt.Value.X + 24, pt.Value.Y, 0, 0);
            }
            catch { }

            // If the placement throws, the popup is still shown, at its previous margin.
            _linkPopup.IsVisible = true;
            _linkAutoCompleteActive = true;
        }

        private void HideLinkPopup()
        {
            if (_linkPopup != null) _linkPopup.IsVisible = false;
            // Clearing the filter means a later ShowLinkPopup with no fresh CheckLinkAutoComplete
            // lists every name.
            _linkAutoCompleteActive = false;
            _linkFilter = "";
        }

        private void ExecuteFirstLinkSuggestion(TextBox tb)
        {
            // Requires the popup to have been filled, and returns with nothing inserted if it
            // holds no buttons.
            if (_linkList == null || _linkList.Children.Count == 0) return;
            // The filter is rerun over AvailableFileNames, not read from the buttons. It uses the
            // same predicate and order, so the result equals the popup's first entry.
            var first = AvailableFileNames.FirstOrDefault(f =>
                string.IsNullOrEmpty(_linkFilter) || f.Contains(_linkFilter, StringComparison.OrdinalIgnoreCase));
            if (first != null)
                InsertLinkCompletion(tb, first);
        }

        private void InsertLinkCompletion(TextBox tb, string fileName)
        {
            // The popup is hidden first; fileName already carries the full name, so losing the
            // filter here changes nothing.
            HideLinkPopup();
            string text   = tb.Text ?? "";
            int cursor    = tb.SelectionStart;
            string before = text.Substring(0, Math.Min(cursor, text.Length));
            int openIdx   = before.LastIndexOf("[[", StringComparison.Ordinal);
            if (openIdx == -1) return;

            // Example: text "a [[no]] z" with the caret at 6 gives openIdx 2 and after "]] z",
            // trimmed to " z". Choosing "notes" yields "a [[notes]] z".
            string after  = text.Substring(Math.Min(cursor, text.Length));
            // Everything from the "[[" up to the cursor, including the partial filter, is replaced
            // by the full name. Text after the cursor is kept as it was, less the "]]" that
            // auto-close put there.
            if (after.StartsWith("]]", StringComparison.Ordinal)) after = after[2..];
            string newText = text.Substring(0, openIdx) + "[[" + fileName + "]]" + after;

            // _suppressChange is raised while the editor's text and caret are set here, and
            // lowered as soon as they are.
            _suppressChange  = true;
            tb.Text          = newText;
            // Four extra characters cover "[[" and "]]". In the example above, 2 + 5 + 4 = 11,
            // which puts the caret just after the closing brackets.
            int newCursor    = openIdx + fileName.Length + 4;
            tb.SelectionStart = newCursor;
            tb.SelectionEnd   = newCursor;
            _suppressChange   = false;

            _suppressChange = true;
            // The whole document is re-serialized so the Text property reflects the completed
            // link; the flag is raised around this write as well.
            Text            = SerializeToMarkdown();
            _suppressChange = false;
            // Focus goes back to the editor, since clicking a popup button takes it away.
            tb.Focus();
        }

        private IBrush GetBrush(string resourceKey)
        {
            // The resource is looked up for the current theme variant; a missing key, or a value
            // that isn't a brush, falls back to black.
            if (this.TryFindResource(resourceKey, ActualThemeVariant, out var r) && r is IBrush b) return b;
            return Brushes.Black;
        }

        // ====================== Find in Note ======================

        private void OpenFindBar()
        {
            if (_findBar == null || _findInput == null) return;

            // Pre-seed the search input with the user's current selection (if any,
            // single-line and not too long). Cursor-only focus state yields nothing.
            var fb = FocusedBlock;
            if (fb?.Editor != null)
            {
                var tb = fb.Editor;
                // The selection may run backward, so start and end are normalized before slicing.
                int start = Math.Min(tb.SelectionStart, tb.SelectionEnd);
                int end   = Math.Max(tb.SelectionStart, tb.SelectionEnd);
                // Only a non-empty selection of at most 200 characters is used as a seed.
                if (end > start && (end - start) <= 200)
                {
                    string seed = (tb.Text ?? "").Substring(start, end - start);
                    // A multi-line selection leaves whatever the input already held.
                    if (!seed.Contains('\n')) _findInput.Text = seed;
                }
            }

            _findBar.IsVisible = true;
            // Show every block's raw editor so find matches show up inside the
            // note while typing the query.
            SetRawViewForSearch(true);
            _findInput.Focus();
            // Selecting all lets the first keystroke replace the seed or the old query.
            _findInput.SelectAll();
            // The first match gets selected while focus stays in the find input.
            RecomputeFindMatches(jumpToFirst: true);
        }

        private void CloseFindBar()
        {
            if (_findBar == null) return;
            _findBar.IsVisible = false;
            // Matches and the index are cleared before the repaint, and the bar is already hidden,
            // so the overlay ends up empty.
            _findMatches.Clear();
            _findIndex = -1;
            UpdateFindHighlights();
            // Preview blocks are restored only after the highlights are gone.
            SetRawViewForSearch(false);
            // Focus goes back to the block that held it before the search, if there is one.
            FocusedBlock?.Editor?.Focus();
        }

        /// <summary>
        /// Toggles preview/raw visibility for ALL blocks at once. In raw view,
        /// every block's SelectableTextBlock is hidden, exposing the underlying
        /// TextBox.
        /// </summary>
        private void SetRawViewForSearch(bool rawView)
        {
            // The theme brush is resolved once and applied to every block.
            var fg = GetBrush("TextPrimary");
            foreach (var b in _blocks)
            {
                var tb = b.Editor;
                if (tb == null) continue;
                // Every SelectableTextBlock under the block is treated as preview text and is
                // hidden or shown as a group.
                var stbs = b.Control.GetVisualDescendants().OfType<SelectableTextBlock>().ToList();
                // A table's cells are text boxes of their own beside its first cell (the Editor).
                var tbs = b.Control.GetVisualDescendants().OfType<TextBox>().Append(tb).Distinct().ToList();
                if (rawView)
                {
                    foreach (var s in stbs) s.IsVisible = false;
                    foreach (var t in tbs) t.Foreground = fg;
                }
                else
                {
                    foreach (var s in stbs) s.IsVisible = true;
                    // Text boxes go transparent again only in blocks that have a preview. A block
                    // without one keeps the foreground it was given in raw view.
                    if (stbs.Count > 0) foreach (var t in tbs) t.Foreground = Brushes.Transparent;
                }
            }
        }

        private void OnFindInputKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseFindBar();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Shift+Enter steps backward and plain Enter steps forward; marking the key
                // handled stops it from reaching other handlers.
                StepFindMatch(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
                e.Handled = true;
            }
        }

        private void RecomputeFindMatches(bool jumpToFirst)
        {
            // Each call rebuilds the list, so the old selection index no longer applies.
            _findMatches.Clear();
            _findIndex = -1;

            string query = _findInput?.Text ?? "";
            if (string.IsNullOrEmpty(query))
            {
                // An empty query leaves the counter blank and stops before any search.
                UpdateFindCounter();
                return;
            }

            var comparison = _findCaseSensitive
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

            for (int i = 0; i < _blocks.Count; i++)
            {
                // Search the block editor's raw text so match offsets line up
                // with the editor's own text layout.
                var content = _blocks[i].Editor?.Text;
                // Blocks with no editor or empty text add no matches but keep their place in the
                // block numbering.
                if (string.IsNullOrEmpty(content)) continue;

                int searchFrom = 0;
                while (searchFrom <= content.Length)
                {
                    // Matches are stored as block index, character offset and length, all in the
                    // editor's own text.
                    int pos = content.IndexOf(query, searchFrom, comparison);
                    if (pos < 0) break;
                    _findMatches.Add(new FindMatch(i, pos, query.Length));
                    // The search resumes after the whole match, so matches never overlap: "aaaa"
                    // with the query "aa" gives offsets 0 and 2. Math.Max keeps the loop moving
                    // even for a zero-length query.
                    searchFrom = pos + Math.Max(query.Length, 1);
                }
            }

            UpdateFindCounter();
            UpdateFindHighlights();

            if (jumpToFirst && _findMatches.Count > 0)
            {
                _findIndex = 0;
                // focusBlock is false, so the caret moves in the block while typing continues in
                // the find input.
                JumpToMatch(_findIndex, focusBlock: false);
            }
        }

        private void StepFindMatch(int direction)
        {
            if (_findMatches.Count == 0) return;
            // If nothing is selected yet, forward starts at the first match and backward at the
            // last.
            if (_findIndex < 0)
                _findIndex = direction >= 0 ? 0 : _findMatches.Count - 1;
            else
                _findIndex = (_findIndex + direction + _findMatches.Count) % _findMatches.Count;

            JumpToMatch(_findIndex, focusBlock: false);
        }

        private void JumpToMatch(int index, bool focusBlock)
        {
            // Both indices are checked because the block list may have changed since the matches
            // were computed.
            if (index < 0 || index >= _findMatches.Count) return;
            var m = _findMatches[index];
            if (m.BlockIndex < 0 || m.BlockIndex >= _blocks.Count) return;
            var block = _blocks[m.BlockIndex];

            var tb = block.Editor;
            if (tb == null) return;

            tb.SelectionStart = m.Offset;
            tb.SelectionEnd   = m.Offset + m.Length;
            // The caret is placed at the end of the match, alongside the selection.
            tb.CaretIndex     = m.Offset + m.Length;

            // A failure to scroll is ignored, and the selection stays in place.
            try { block.Control.BringIntoView(); } catch { }

            if (focusBlock)
                tb.Focus();

            // The counter and tints are refreshed so the current match shows its number and the
            // stronger colour.
            UpdateFindCounter();
            UpdateFindHighlights();
        }

        /// <summary>
        /// Queue a single deferred repaint at background priority, so repeated
        /// measurement events result in one pass of canvas work.
        /// </summary>
        private void QueueFindHighlightRepaint()
        {
            // The queued flag allows at most one pending repaint; it is reset inside the callback
            // before painting.
            if (_findHighlightRepaintQueued) return;
            // With no matches, queueing is skipped, since the overlay would be empty anyway.
            if (_findMatches.Count == 0) return; // nothing to repaint
            _findHighlightRepaintQueued = true;
            // Background priority runs the repaint after pending layout work, so the hit tests
            // read up-to-date text layouts.
            Dispatcher.UIThread.Post(() =>
            {
                _findHighlightRepaintQueued = false;
                UpdateFindHighlights();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Paints tinted rectangles over every find match in the Canvas overlay.
        /// Per match:
        ///   1. Find the TextPresenter of the block's raw TextBox.
        ///   2. Use its TextLayout.HitTestTextRange(offset, length) to get the
        ///      matched glyph rectangle(s) in TextPresenter coordinates.
        ///   3. Translate into the overlay's coordinate space and add a sized
        ///      Rectangle child. The current match gets a stronger tint.
        /// </summary>
        private void UpdateFindHighlights()
        {
            if (_findHighlightOverlay == null) return;

            // The overlay is rebuilt from nothing each pass, so rectangles never pile up between
            // calls.
            _findHighlightOverlay.Children.Clear();

            if (_findMatches.Count == 0) return;
            // Overlay covers the whole doc; a hidden find bar hides every highlight.
            if (_findBar?.IsVisible != true) return;

            // Both tints are partly transparent so the text stays readable; the current match's
            // tint is more opaque than the others.
            var activeBrush = new SolidColorBrush(Color.FromArgb(200, 255, 140, 0), 1.0);
            var dimBrush    = new SolidColorBrush(Color.FromArgb(140, 255, 213, 60), 1.0);

            for (int i = 0; i < _findMatches.Count; i++)
            {
                var m = _findMatches[i];
                if (m.BlockIndex < 0 || m.BlockIndex >= _blocks.Count) continue;
                var block = _blocks[m.BlockIndex];

                // Highlight in the tinted raw TextBox (visible for matched blocks in raw view).
                var tb = block.Editor;
                if (tb == null) continue;

                // Hit-test the match against the TextBox's own TextPresenter layout.
                var presenter = tb.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
                var layout    = presenter?.TextLayout;
                if (presenter == null || layout == null) continue;

                IEnumerable<Rect> rects;
                // If the hit test throws, only that match goes unpainted.
                try { rects = layout.HitTestTextRange(m.Offset, m.Length); }
                catch { continue; }

                // This yields null when the presenter and overlay don't share a visual tree, and
                // that match is skipped.
                var origin = presenter.TranslatePoint(new Point(0, 0), _findHighlightOverlay);
                if (origin == null) continue;

                var brush = (i == _findIndex) ? activeBrush : dimBrush;

                foreach (var r in rects)
                {
                    // Empty rectangles from the hit test are skipped.
                    if (r.Width <= 0 || r.Height <= 0) continue;
                    var rect = new global::Avalonia.Controls.Shapes.Rectangle
                    {
                        Width           = r.Width,
                        Height          = r.Height,
                        Fill            = brush,
                        RadiusX         = 2,
                        RadiusY         = 2,
                        IsHitTestVisible = false
                    };
                    // Each rectangle sits at the presenter's origin in the overlay plus the glyph
                    // box's offset.
                    global::Avalonia.Controls.Canvas.SetLeft(rect, origin.Value.X + r.X);
                    global::Avalonia.Controls.Canvas.SetTop(rect,  origin.Value.Y + r.Y);
                    _findHighlightOverlay.Children.Add(rect);
                }
            }
        }

        private void UpdateFindCounter()
        {
            if (_findCounter == null) return;
            if (_findMatches.Count == 0)
            {
                // An empty query leaves the counter blank; a non-empty query with no matches shows
                // the no-results string.
                _findCounter.Text = string.IsNullOrEmpty(_findInput?.Text)
                    ? ""
                    : L.GetString("Find_NoResults");
                return;
            }
            // The position is 1-based and shows 0 when nothing is selected: with 5 matches and
            // _findIndex 2, the arguments are 3 and 5.
            int current = _findIndex < 0 ? 0 : _findIndex + 1;
            _findCounter.Text = L.GetString("Find_Counter", current, _findMatches.Count);
        }
    }
}
