/*
 * Block-level and inline editing commands for the control: list, quote and code-block conversion,
 * rule and table insertion, slash-command and #tag popups, the selection toolbar, and code token
 * colouring. Commands act on FocusedBlock and _focusedBlockIndex, and they keep _blocks and
 * _blocksPanel.Children at matching indices. After a structural change, Text is rebuilt from
 * SerializeToMarkdown while _suppressChange is held true around the assignment. The popups keep
 * filter state in _slashFilter and _tagFilter: the Check methods set it, the Show and ExecuteFirst
 * methods read it, and the Hide methods clear it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Extensions.Tables;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

/// <summary>
/// Block conversion and formatting commands for WysiwygEditorControl
/// </summary>
public partial class WysiwygEditorControl
{
    // ===========================
    // BLOCK CONVERSION COMMANDS
    // ===========================

    public void ConvertToList(bool ordered)
    {
        // Rewrites the focused editor line by line, replacing any existing marker with the
        // requested one. For example, "* a\n3. b" converted as ordered becomes "1. a\n2. b".
        var block = FocusedBlock;
        if (block?.Editor == null) return;

        var lines = (block.Editor.Text ?? "").Split('\n');
        var newLines = new List<string>();
        for (int i = 0; i < lines.Length; i++)
        {
            // Strips leading indentation and a "-", "*" or "+" bullet, but only when whitespace or
            // the end of the line follows the bullet. So "-foo" keeps its dash and becomes "-
            // -foo" as an unordered item.
            var line = Regex.Replace(lines[i], @"^[ \t]*(?:[-*+](?:[ \t]+|$))?", "");
            line = Regex.Replace(line, @"^\d+\.\s*", ""); // remove existing number
            // Numbers come from the line index, so blank lines are also numbered and counted.
            var prefix = ordered ? $"{i + 1}. " : "- ";
            newLines.Add(prefix + line);
        }
        block.Editor.Text = string.Join("\n", newLines);
        block.Editor.Focus();
    }

    public void ConvertToQuote()
    {
        var block = FocusedBlock;
        if (block?.Editor == null) return;

        var text = block.Editor.Text ?? "";
        // Only the start of the whole text is checked. If the first line is already quoted,
        // nothing changes, so a second call does not produce "> > ". Otherwise every line gets the
        // prefix, empty lines included.
        if (!text.StartsWith("> "))
        {
            var newLines = text.Split('\n').Select(l => "> " + l);
            block.Editor.Text = string.Join("\n", newLines);
        }
        block.Editor.Focus();
    }

    public void ConvertToCodeBlock(string lang = "")
    {
        var block = FocusedBlock;
        if (block?.Editor == null) return;

        // ── Preserve scroll position and focused block index ────────────
        var scrollY = SaveScrollPosition();
        var code = block.Editor.Text ?? "";
        // The block is removed at _focusedBlockIndex, so that index must point at the same block
        // as FocusedBlock.
        var idx = _focusedBlockIndex;

        // Remove current block
        _blocksPanel?.Children.Remove(block.Control);
        _blocks.RemoveAt(idx);

        // Parse as fenced code
        var doc = Markdig.Markdown.Parse($"```{lang}\n{code}\n```\n", Pipeline);
        // The editor text is wrapped in a fence with the optional language and reparsed, so the
        // new block is built by the same CreateCodeBlock path as parsed documents.
        var codeBlock = doc.FirstOrDefault() as FencedCodeBlock;
        if (codeBlock != null)
        {
            var newBlock = CreateCodeBlock(codeBlock);
            _blocks.Insert(idx, newBlock);
            _blocksPanel?.Children.Insert(idx, newBlock.Control);
            newBlock.Editor?.Focus();
        }
        // The flag is raised only for the Text assignment, the same pattern every structural
        // command in this control follows.
        _suppressChange = true;
        Text = SerializeToMarkdown();
        _suppressChange = false;

        // Restored last, after the panel children have been swapped, so the replacement control
        // does not shift the view.
        RestoreScrollPosition(scrollY);
    }

    public void InsertHorizontalRule()
    {
        // With no focused block, the target is the last block. Example with 3 blocks: focus 0
        // inserts at index 1, focus 2 or no focus appends. With no blocks, idx is -1 and the rule
        // is appended.
        var idx = _focusedBlockIndex >= 0 ? _focusedBlockIndex : (_blocks.Count - 1);
        var hr = CreateThematicBreak();

        if (idx + 1 < _blocks.Count)
        {
            _blocks.Insert(idx + 1, hr);
            _blocksPanel?.Children.Insert(idx + 1, hr.Control);
        }
        else
        {
            _blocks.Add(hr);
            _blocksPanel?.Children.Add(hr.Control);
        }
        _suppressChange = true;
        Text = SerializeToMarkdown();
        _suppressChange = false;
    }

    /// <summary>
    /// Replaces the focused block with a table built from cell texts, where row 0 is the header.
    /// The new block goes through Markdig parsing and CreateTableBlock, then Text is reserialized.
    /// Empty data does nothing.
    /// </summary>
    private void RebuildTable(List<List<string>> data, IReadOnlyList<TableColumnAlign?> aligns)
    {
        if (data.Count == 0) return;

        // ── Preserve scroll position ──────────────────────────────────────
        var scrollY = SaveScrollPosition();

        // ── Find which block index the table is being inserted into ──────
        var blockIdx = _focusedBlockIndex >= 0 ? _focusedBlockIndex : -1;

        var sb = new System.Text.StringBuilder(TableToMarkdown(data, aligns));

        // ── Remove old table block to avoid document duplication ──────────
        _suppressChange = true;
        SerializeToMarkdown();

        // With no focused block, or an index out of range, no block is replaced, but Text is still
        // reserialized under the suppression flag.
        if (blockIdx >= 0 && blockIdx < _blocks.Count)
        {
            _blocksPanel?.Children.Remove(_blocks[blockIdx].Control);
            _blocks.RemoveAt(blockIdx);

            // Insert new table block where the old one was
            var doc = Markdig.Markdown.Parse(sb.ToString(), Pipeline);
            // The generated Markdown is parsed with the shared Pipeline, and the first Table block
            // found becomes the new editable block.
            var table = doc.OfType<Table>().FirstOrDefault();
            if (table != null)
            {
                var newBlock = CreateTableBlock(table);
                _blocks.Insert(blockIdx, newBlock);
                _blocksPanel?.Children.Insert(blockIdx, newBlock.Control);
            }
        }

        Text = SerializeToMarkdown();
        _suppressChange = false;

        // ── Restore scroll position ───────────────────────────────────────
        RestoreScrollPosition(scrollY);
    }

    /// <summary>Pipe-table Markdown of the cell texts; row 0 is the header, the separator keeps each column's alignment.</summary>
    private static string TableToMarkdown(List<List<string>> data, IReadOnlyList<TableColumnAlign?> aligns)
    {
        // Calculate column count
        var colCount = data.Max(r => r.Count);

        // The column count is the widest row, and shorter rows are padded with empty cells. For
        // data [["A","B","C"],["1"]] the output is "| A | B | C |", then the separator, then "| 1
        // |  |  |".
        var sb = new System.Text.StringBuilder();
        // Header row
        var header = data[0];
        sb.Append("|");
        for (int c = 0; c < colCount; c++)
            sb.Append($" {(c < header.Count ? EscapeTableCell(header[c]) : "")} |");
        sb.AppendLine();

        // Separator
        sb.Append("|");
        // Columns beyond the end of aligns, or with a null alignment, get the plain dash
        // separator.
        for (int c = 0; c < colCount; c++)
            sb.Append((c < aligns.Count ? aligns[c] : null) switch
            {
                TableColumnAlign.Left => ":-------|",
                TableColumnAlign.Center => ":------:|",
                TableColumnAlign.Right => "-------:|",
                _ => "--------|",
            });
        sb.AppendLine();

        // Data rows
        for (int r = 1; r < data.Count; r++)
        {
            sb.Append("|");
            for (int c = 0; c < colCount; c++)
                sb.Append($" {(c < data[r].Count ? EscapeTableCell(data[r][c]) : "")} |");
            sb.AppendLine();
        }

        // TrimEnd drops the newline after the last row.
        return sb.ToString().TrimEnd();
    }

    private static string EscapeTableCell(string? cell)
    {
        // A pipe row must stay on one line, so pipes are escaped and line breaks become spaces.
        // "\r\n" is replaced first so it yields one space, not two.
        return (cell ?? "").Replace("|", "\\|").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
    }

    public void InsertTable()
    {
        // Insert a new table block after the focused block
        var idx = _focusedBlockIndex >= 0 ? _focusedBlockIndex : (_blocks.Count - 1);
        // The template is not parsed as a table. It goes into a single Paragraph-type text box in
        // a monospace font and stays raw pipe Markdown until the document is serialized.
        var template = "| Header | Header |\n|--------|--------|\n| Cell   | Cell   |";
        var tb = CreateEditableTextBox(template, 13, FontWeight.Normal);
        tb.FontFamily = new global::Avalonia.Media.FontFamily("Cascadia Code, JetBrains Mono, Consolas, Menlo, monospace");
        var tableBlock = new EditableBlock(BlockType.Paragraph, tb, tb, 2);
        // Same placement rule as InsertHorizontalRule: after the focused block, or at the end when
        // nothing is focused.
        if (idx + 1 < _blocks.Count)
        {
            _blocks.Insert(idx + 1, tableBlock);
            _blocksPanel?.Children.Insert(idx + 1, tableBlock.Control);
        }
        else
        {
            _blocks.Add(tableBlock);
            _blocksPanel?.Children.Add(tableBlock.Control);
        }
        tb.Focus();
        _suppressChange = true;
        Text = SerializeToMarkdown();
        _suppressChange = false;
    }

    // ===========================
    // INLINE TEXT HELPERS
    // ===========================

    private static string GetInlineText(ContainerInline? inline)
    {
        // Rebuilds Markdown-like source from a Markdig inline tree, recursing into emphasis and
        // unknown containers. A null container yields "".
        if (inline == null) return "";
        var sb = new System.Text.StringBuilder();
        foreach (var child in inline)
        {
            switch (child)
            {
                case LiteralInline lit:
                    sb.Append(lit.Content);
                    break;
                case EmphasisInline em:
                    // Only the delimiter count is used, so any count of 2 or more gives "**", and
                    // 3 also gives "**". The delimiter character is not read, so underscore
                    // emphasis comes back with asterisks.
                    var marker = em.DelimiterCount >= 2 ? "**" : "*";
                    sb.Append(marker); sb.Append(GetInlineText(em)); sb.Append(marker);
                    break;
                case CodeInline code:
                    sb.Append('`').Append(code.Content).Append('`');
                    break;
                case LinkInline link:
                    if (link.IsImage)
                    {
                        // Alt and link text are read from the first child only, and only when that
                        // child is a LiteralInline. Otherwise the brackets are empty.
                        var alt = (link.FirstChild as LiteralInline)?.Content.ToString() ?? "";
                        sb.Append($"![{alt}]({link.Url})");
                    }
                    else
                    {
                        var text = (link.FirstChild as LiteralInline)?.Content.ToString() ?? "";
                        sb.Append($"[{text}]({link.Url})");
                    }
                    break;
                // AppendLine writes Environment.NewLine for each line-break inline.
                case LineBreakInline:
                    sb.AppendLine();
                    break;
                default:
                    // Handle TaskList extension
                    if (child.GetType().Name == "TaskList")
                    {
                        dynamic taskList = child;
                        sb.Append(taskList.Checked ? "[x] " : "[ ] ");
                    }
                    else if (child is ContainerInline container)
                    {
                        sb.Append(GetInlineText(container));
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the raw source lines of a leaf block joined with "\n" and with trailing whitespace
    /// trimmed. Entries whose slice has no text are skipped.
    /// </summary>
    private static string GetLeafBlockText(LeafBlock block)
    {
        var lines = new List<string>();
        if (block.Lines.Lines != null)
        {
            foreach (var line in block.Lines.Lines)
            {
                if (line.Slice.Text != null)
                    lines.Add(line.Slice.ToString());
            }
        }
        return string.Join("\n", lines).TrimEnd();
    }

    /// <summary>
    /// Plain-text flattening: only literal content is kept, recursing through containers. Markers
    /// and code spans are dropped, so "a `b` *c*" gives "a  c".
    /// </summary>
    private static string GetContainerInlineText(ContainerInline container)
    {
        var sb = new StringBuilder();
        foreach (var inline in container)
        {
            if (inline is LiteralInline lit) sb.Append(lit.Content);
            else if (inline is ContainerInline c) sb.Append(GetContainerInlineText(c));
        }
        return sb.ToString();
    }

    // ===========================
    // SLASH COMMAND POPUP
    // ===========================

    private void CheckSlashCommand(TextBox tb)
    {
        // The popup opens only while the whole block is a single line starting with "/". The
        // filter is the rest of the line, lowercased, so "/Hea" gives "hea".
        var text = tb.Text ?? "";
        if (text.StartsWith("/") && !text.Contains('\n'))
        {
            _slashFilter = text.Length > 1 ? text[1..].ToLowerInvariant() : "";
            ShowSlashPopup(tb);
        }
        else
        {
            HideSlashPopup();
        }
    }

    private void ShowSlashPopup(TextBox anchorTextBox)
    {
        // The button list is cleared and rebuilt on every keystroke that reaches this method.
        if (_slashPopup == null || _slashList == null) return;
        _slashList.Children.Clear();

        // A command matches when the filter appears in either its Label or its SearchKey, ignoring
        // case. An empty filter lists all commands.
        var commands = string.IsNullOrEmpty(_slashFilter)
            ? BuildSlashCommands()
            : BuildSlashCommands().Where(c =>
                c.Label.Contains(_slashFilter, StringComparison.OrdinalIgnoreCase) ||
                c.SearchKey.Contains(_slashFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // With no matches, the popup is hidden and the filter is reset rather than shown empty.
        if (commands.Count == 0)
        {
            HideSlashPopup();
            return;
        }

        foreach (var cmd in commands)
        {
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 6),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new MaterialIcon { Kind = cmd.Icon, Width = 16, Height = 16 });
            row.Children.Add(new TextBlock { Text = cmd.Label, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });

            btn.Content = row;
            // The lambda captures the text box the popup was opened for, so the click acts on that
            // block even if focus has moved.
            btn.Click += (_, _) => InsertSlashCommand(anchorTextBox, cmd);
            _slashList.Children.Add(btn);
        }

        try
        {
            // The popup is placed just below the anchor text box, in this control's coordinates,
            // indented by 24. If translation throws or has no value, the previous margin is kept
            // and the popup is still shown.
            var pt = anchorTextBox.TranslatePoint(new Point(0, anchorTextBox.Bounds.Height), this);
            if (pt.HasValue)
            {
                _slashPopup.Margin = new Thickness(pt.Value.X + 24, pt.Value.Y, 0, 0);
            }
        }
        catch { }

        _slashPopup.IsVisible = true;
        _slashCommandActive = true;
    }

    private void HideSlashPopup()
    {
        // Clearing _slashFilter here means the next CheckSlashCommand starts from a fresh filter.
        if (_slashPopup != null) _slashPopup.IsVisible = false;
        _slashCommandActive = false;
        _slashFilter = "";
    }

    private void HideBubbleToolbar()
    {
        if (_bubbleToolbar != null) _bubbleToolbar.IsVisible = false;
    }

    private void UpdateBubbleToolbar()
    {
        if (_bubbleToolbar == null) return;

        var block = FocusedBlock;
        var tb = block?.Editor;
        if (tb == null)
        {
            _bubbleToolbar.IsVisible = false;
            return;
        }

        // Selections made right to left report SelectionEnd before SelectionStart, so the pair is
        // swapped before its length is measured.
        var selStart = tb.SelectionStart;
        var selEnd = tb.SelectionEnd;
        if (selEnd < selStart)
        {
            (selStart, selEnd) = (selEnd, selStart);
        }

        // Show toolbar only when there is non-trivial text selection.
        if (selEnd - selStart < 2)
        {
            _bubbleToolbar.IsVisible = false;
            return;
        }

        // Avoid floating formatting bar over code blocks to keep them clean.
        if (block!.Type == BlockType.Code)
        {
            _bubbleToolbar.IsVisible = false;
            return;
        }

        try
        {
            // The toolbar is positioned from the top-left corner of the editor, not from the
            // selection itself.
            var p = tb.TranslatePoint(new Point(0, 0), this);
            if (!p.HasValue)
            {
                _bubbleToolbar.IsVisible = false;
                return;
            }

            _bubbleToolbar.IsVisible = true;
            // The LLM settings may have changed since the service was set.
            UpdateAiBubbleVisibility();
            // The bar sits 44 above the editor, but no higher than 8 from the top and no further
            // left than 24. The right clamp keeps 260 of width in view: with Bounds.Width 700 and
            // p.X 500, x becomes 440. When the width is under 260, maxX is 0 and overrides the 24
            // minimum.
            var x = Math.Max(24, p.Value.X);
            var y = Math.Max(8, p.Value.Y - 44);

            var maxX = Math.Max(0, this.Bounds.Width - 260);
            if (x > maxX) x = maxX;

            _bubbleToolbar.Margin = new Thickness(x, y, 0, 0);
        }
        catch
        {
            // Any layout exception hides the toolbar instead of leaving it at a stale position.
            _bubbleToolbar.IsVisible = false;
        }
    }

    /// <summary>
    /// Recomputes the same filtered list as ShowSlashPopup, so commands[0] is the first button
    /// shown. It does nothing unless the popup currently has at least one button.
    /// </summary>
    private void ExecuteFirstSlashCommand(TextBox tb)
    {
        if (_slashList == null || _slashList.Children.Count == 0) return;
        var commands = string.IsNullOrEmpty(_slashFilter)
            ? BuildSlashCommands()
            : BuildSlashCommands().Where(c =>
                c.Label.Contains(_slashFilter, StringComparison.OrdinalIgnoreCase) ||
                c.SearchKey.Contains(_slashFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (commands.Count > 0)
            InsertSlashCommand(tb, commands[0]);
    }

    private void InsertSlashCommand(TextBox tb, SlashCommandDef cmd)
    {
        HideSlashPopup();

        // Replace entire block content with template
        _suppressChange = true;
        // Setting the template replaces the whole block text, including the typed "/filter".
        tb.Text = cmd.Template;
        _suppressChange = false;

        // Serialize and rebuild
        _suppressChange = true;
        Text = SerializeToMarkdown();
        _suppressChange = false;

        // RebuildDocument is posted to the UI thread so it runs after the current input handler
        // returns, not during it.
        Dispatcher.UIThread.Post(() =>
        {
            RebuildDocument();
            // Find and focus the block with the new type
            var idx = _blocks.FindIndex(b => b.Editor == tb);
            if (idx >= 0 && _blocks[idx].Editor != null)
                _blocks[idx].Editor!.Focus();
        });
    }

    // ===========================
    // INLINE TAG AUTO-COMPLETE
    // ===========================

    private void CheckTagAutoComplete(TextBox tb)
    {
        var text = tb.Text ?? "";
        // The caret is clamped because SelectionStart can exceed the text length.
        var caret = Math.Min(tb.SelectionStart, text.Length);
        if (caret == 0) { HideTagPopup(); return; }

        // Scan backwards from cursor to find # at word boundary
        var scanText = text.Substring(0, caret);
        int hashPos = -1;
        // Scans backward from the caret and stops at the first space or newline. A "#" counts only
        // at the start of the text or right after a space or newline. "see #ta" gives filter "ta",
        // while "a#b" finds no tag.
        for (int i = scanText.Length - 1; i >= 0; i--)
        {
            if (scanText[i] == '#')
            {
                if (i == 0 || scanText[i - 1] == ' ' || scanText[i - 1] == '\n')
                {
                    hashPos = i;
                    break;
                }
            }
            if (scanText[i] == ' ' || scanText[i] == '\n') break;
        }

        if (hashPos == -1) { HideTagPopup(); return; }

        _tagFilter = scanText[(hashPos + 1)..].ToLowerInvariant();
        ShowTagPopup(tb);
    }

    private void ShowTagPopup(TextBox anchorTextBox)
    {
        // Returns without changing visibility when there are no tags or the popup parts are
        // missing.
        if (_tagPopup == null || _tagList == null || AvailableTags.Count == 0)
            return;

        _tagList.Children.Clear();

        // At most 12 suggestions are shown, in AvailableTags order. Matching is by
        // case-insensitive substring.
        var matches = AvailableTags
            .Where(t => string.IsNullOrEmpty(_tagFilter) || t.Contains(_tagFilter, StringComparison.OrdinalIgnoreCase))
            .Take(12)
            .ToList();

        if (matches.Count == 0) { HideTagPopup(); return; }

        foreach (var tag in matches)
        {
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 5),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(new TextBlock
            {
                Text = "#",
                FontSize = 12,
                Foreground = SolidColorBrush.Parse("#3B82F6")
            });
            content.Children.Add(new TextBlock
            {
                Text = tag,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });
            btn.Content = content;

            btn.Click += (_, _) => InsertTagCompletion(anchorTextBox, tag);
            _tagList.Children.Add(btn);
        }

        try
        {
            var pt = anchorTextBox.TranslatePoint(new Point(0, anchorTextBox.Bounds.Height), this);
            if (pt.HasValue)
                _tagPopup.Margin = new Thickness(pt.Value.X + 24, pt.Value.Y, 0, 0);
        }
        catch { }

        _tagPopup.IsVisible = true;
        _tagAutoCompleteActive = true;
    }

    private void HideTagPopup()
    {
        if (_tagPopup != null) _tagPopup.IsVisible = false;
        _tagAutoCompleteActive = false;
        _tagFilter = "";
    }

    private void ExecuteFirstTagSuggestion(TextBox tb)
    {
        // Uses the same predicate and order as ShowTagPopup, so this picks the first visible
        // suggestion.
        var first = AvailableTags
            .FirstOrDefault(t => string.IsNullOrEmpty(_tagFilter) || t.Contains(_tagFilter, StringComparison.OrdinalIgnoreCase));
        if (first != null)
            InsertTagCompletion(tb, first);
    }

    private void InsertTagCompletion(TextBox tb, string tag)
    {
        HideTagPopup();

        var text = tb.Text ?? "";
        var caret = Math.Min(tb.SelectionStart, text.Length);
        var scanText = text.Substring(0, caret);

        // Find the # to replace from
        int hashPos = -1;
        // Unlike CheckTagAutoComplete, this scan accepts a "#" even when it is not at a word
        // boundary.
        for (int i = scanText.Length - 1; i >= 0; i--)
        {
            if (scanText[i] == '#') { hashPos = i; break; }
            if (scanText[i] == ' ' || scanText[i] == '\n') break;
        }

        if (hashPos == -1) return;

        var before = text.Substring(0, hashPos);
        var after = text.Substring(caret);
        // Everything from the "#" up to the caret is replaced by "#tag " and the text after the
        // caret is kept. For "see #pr" with tag "projects", the result is "see #projects " with
        // the caret at 4+8+2 = 14.
        var newText = before + "#" + tag + " " + after;

        _suppressChange = true;
        tb.Text = newText;
        var newCaret = hashPos + tag.Length + 2; // "#" + tag + " "
        tb.SelectionStart = newCaret;
        tb.SelectionEnd = newCaret;
        _suppressChange = false;

        _suppressChange = true;
        Text = SerializeToMarkdown();
        _suppressChange = false;

        tb.Focus();
    }

    // ===========================
    // CODE SYNTAX HIGHLIGHTING
    // ===========================

    private void ApplySyntaxHighlighting(SelectableTextBlock stb, string code, string lang)
    {
        // An unknown language gets an empty keyword set, so only strings, comments and numbers are
        // coloured.
        var inlines = new global::Avalonia.Controls.Documents.InlineCollection();
        var keywords = new HashSet<string>(LanguageKeywords.GetValueOrDefault(lang, Array.Empty<string>()));
        // Because the pattern is one capturing group, Regex.Split also returns the matched tokens,
        // so the text between them (spaces and punctuation) is kept in order. Multiline makes "$"
        // end the // and # comments at each line end.
        var tokens = Regex.Split(code, @"(\b\w+\b|""[^""]*""|'[^']*'|//.*$|#.*$|/\*[\s\S]*?\*/)", RegexOptions.Multiline);

        foreach (var token in tokens)
        {
            // Split yields empty strings between adjacent matches, and these are skipped so no
            // empty runs are added.
            if (string.IsNullOrEmpty(token)) continue;
            var fg = GetTokenColor(token, keywords, lang);
            inlines.Add(new global::Avalonia.Controls.Documents.Run(token) { Foreground = fg });
        }

        stb.Inlines = inlines;
    }

    private IBrush GetTokenColor(string token, HashSet<string> keywords, string lang)
    {
        // The checks run in order: string, comment, number, keyword. Any token starting with "#"
        // is treated as a comment in every language.
        if (token.StartsWith('"') && token.EndsWith('"') ||
            token.StartsWith('\'') && token.EndsWith('\''))
            return SolidColorBrush.Parse("#22863A"); // green string
        if (token.StartsWith("//") || token.StartsWith("#") || token.StartsWith("/*"))
            return SolidColorBrush.Parse("#6A737D"); // gray comment
        // Words are split at ".", so 3.14 reaches this check as "3" and "14", both blue, with the
        // dot in the default colour.
        if (Regex.IsMatch(token, @"^\d+\.?\d*$"))
            return SolidColorBrush.Parse("#005CC5"); // blue number
        // Keyword lookup is case-sensitive, using the default string comparer of the HashSet.
        if (keywords.Contains(token))
            return SolidColorBrush.Parse("#D73A49"); // red keyword

        return GetBrush("TextPrimary");
    }
}
