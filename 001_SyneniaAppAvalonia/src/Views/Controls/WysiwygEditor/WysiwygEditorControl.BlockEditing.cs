/*
 * Builds and edits the note as a vertical list of blocks, each an editable TextBox, optionally
 * over a formatted overlay, and writes the whole list back to markdown in Text after every change.
 * Blocks live in two parallel sequences, _blocks and _blocksPanel.Children, which every insert,
 * remove and replace below updates at the same index so that a block's list index is also its
 * visual position. Each TextBox routes Enter, Backspace, Escape, typed brackets and Ctrl+click
 * through the handlers set up here, which in turn add or remove blocks, fill popups or fire link
 * events. The _suppressChange flag is raised around programmatic text and Text updates so the
 * TextChanged handler does not re-enter. The public toolbar methods act on the block recorded in
 * _focusedBlockIndex.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Markdig;
using Markdig.Syntax;
using Synenia.App.Core.Abstractions;
using System.Text;
using System.Text.RegularExpressions;
using Markdown.Avalonia;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

/// <summary>
/// Notion-style WYSIWYG markdown editor.
/// </summary>
public partial class WysiwygEditorControl : UserControl
{
    /// <summary>
    /// Every block editor comes from here, so the handlers attached below apply to headings and
    /// body blocks alike; font size and weight are the only per-type inputs.
    /// </summary>
    private TextBox CreateEditableTextBox(string text, double fontSize, FontWeight weight)
    {
        var tb = new TextBox
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = weight,
            Foreground = GetBrush("TextPrimary"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 2),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            CaretBrush = SolidColorBrush.Parse("#3B82F6"),
            SelectionBrush = SolidColorBrush.Parse("#403B82F6"),
            MinHeight = 24,
        };

        // Track focus for toolbar actions
        tb.GotFocus += (_, _) => _focusedBlockIndex = _blocks.FindIndex(c => c.Editor == tb);

        // Ctrl+Click on links to navigate or open externally. Handled events too, because the
        // TextBox takes the press first (and moves the caret onto the clicked link).
        tb.AddHandler(PointerPressedEvent, (_, e) =>
        {
            // The caret has already moved to the click point, so FindLinkAtCursor resolves the
            // link under the pointer.
            var props = e.GetCurrentPoint(tb).Properties;
            if (props.IsLeftButtonPressed && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
            {
                var link = FindLinkAtCursor(tb);
                if (link != null)
                {
                    // Wiki links go out without their brackets: clicking on "[[Home]]" invokes
                    // WikiLinkClicked with "Home". Markdown links arrive here already reduced to
                    // their URL part.
                    if (link.StartsWith("[[") && link.EndsWith("]]"))
                    {
                        var inner = link[2..^2];
                        WikiLinkClicked?.Invoke(inner);
                    }
                    else
                    {
                        LinkClicked?.Invoke(link);
                    }
                    e.Handled = true;
                }
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);

        // Show a hand cursor over a link while Ctrl/Cmd is held
        tb.KeyDown += (_, e) =>
        {
            // Only the modifier press itself is tested, so the hand cursor reflects the caret
            // position at that moment and does not follow later mouse movement.
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.Key == Key.LWin || e.Key == Key.RWin)
            {
                var link = FindLinkAtCursor(tb);
                if (link != null)
                {
                    tb.Cursor = new Cursor(StandardCursorType.Hand);
                }
            }
        };

        tb.KeyUp += (_, e) =>
        {
            // Reset cursor when Ctrl/Cmd is released
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.Key == Key.LWin || e.Key == Key.RWin)
            {
                tb.Cursor = null;
            }
        };

        // Each edit rebuilds the full markdown, then runs the slash, link and tag checks, which
        // may open their popups for the text just typed.
        tb.TextChanged += (_, _) =>
        {
            // Skips changes made by the code in this file under the flag, and any made while
            // _settling is set.
            if (_suppressChange || _settling) return;
            // The flag stays raised for the Text assignment, so any handler here that checks it
            // returns early meanwhile.
            _suppressChange = true;
            Text = SerializeToMarkdown();
            _suppressChange = false;
            CheckSlashCommand(tb);
            CheckLinkAutoComplete(tb);
            CheckTagAutoComplete(tb);
            UpdateBubbleToolbar();
        };

        // Floating bubble toolbar on text selection
        tb.PointerReleased += (_, _) =>
        {
            // Posted at input priority so the selection is read after the TextBox has finished
            // applying the release.
            Dispatcher.UIThread.Post(UpdateBubbleToolbar, DispatcherPriority.Input);
        };
        tb.KeyUp += (_, _) =>
        {
            UpdateBubbleToolbar();
        };
        tb.LostFocus += (_, _) =>
        {
            HideBubbleToolbar();
        };

        // Handle Enter to open new blocks, and Backspace to remove empty ones. Tunnel, so it runs
        // before the TextBox itself takes Enter for a new line.
        tb.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Route keys to tag auto-complete popup
            if (_tagAutoCompleteActive)
            {
                // Open popups take Escape and Enter before block handling, checked in the order
                // tag, link, slash, so Enter picks a suggestion instead of splitting the block.
                if (e.Key == Key.Escape)
                {
                    HideTagPopup();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    ExecuteFirstTagSuggestion(tb);
                    e.Handled = true;
                    return;
                }
            }

            if (_linkAutoCompleteActive)
            {
                if (e.Key == Key.Escape)
                {
                    HideLinkPopup();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    ExecuteFirstLinkSuggestion(tb);
                    e.Handled = true;
                    return;
                }
            }

            if (_slashCommandActive)
            {
                if (e.Key == Key.Escape)
                {
                    HideSlashPopup();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Enter)
                {
                    ExecuteFirstSlashCommand(tb);
                    e.Handled = true;
                    return;
                }
            }

            // Shift+Enter is left alone, so the TextBox inserts a line break inside the block
            // because AcceptsReturn is on.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            {
                var idx = _blocks.FindIndex(b => b.Editor == tb);
                if (idx < 0) return;
                var block = _blocks[idx];
                // An empty box also counts as at end, since its caret at 0 equals its length of 0.
                var atEnd = tb.SelectionStart == (tb.Text?.Length ?? 0);

                // Headings never take a line break through plain Enter; a new empty paragraph
                // always opens below, wherever the caret is.
                if (block.Type == BlockType.Heading)
                {
                    // Enter in a heading opens a new paragraph below
                    e.Handled = true;
                    InsertBlockAfter(idx, BlockType.Paragraph, "");
                }
                else if (block.Type == BlockType.Paragraph && atEnd)
                {
                    // Cursor at end — Enter opens new paragraph below
                    e.Handled = true;
                    InsertBlockAfter(idx, BlockType.Paragraph, "");
                }
                else if (block.Type == BlockType.Paragraph && string.IsNullOrEmpty(tb.Text))
                {
                    e.Handled = true;
                    InsertBlockAfter(idx, BlockType.Paragraph, "");
                }
            }

            // Backspace in an empty block removes it
            if (e.Key == Key.Back && tb.SelectionStart == 0 && tb.SelectionEnd == 0
                && string.IsNullOrEmpty(tb.Text))
            {
                var idx = _blocks.FindIndex(b => b.Editor == tb);
                // The first block is never removed this way, so the note always keeps a block to
                // type into.
                if (idx > 0)
                {
                    e.Handled = true;
                    RemoveBlock(idx);
                }
            }
        }, RoutingStrategies.Tunnel);

        // Auto-close: bracket pairing, single backtick. Tunnel, so it runs before the TextBox
        // takes the typed text.
        tb.AddHandler(TextInputEvent, (_, e) =>
        {
            // Input arriving while a programmatic edit holds the flag is ignored.
            if (_suppressChange || string.IsNullOrEmpty(e.Text)) return;

            // Bracket pairing: [, (, {
            var closingMap = new Dictionary<string, string>
            {
                ["["] = "]",
                ["("] = ")",
                ["{"] = "}",
            };
            // Only "[" gets extra handling in the steps below; for "(" and "{" the lookup succeeds
            // but neither branch acts.
            if (closingMap.TryGetValue(e.Text, out var closing))
            {
                var caret = tb.SelectionStart;
                var current = tb.Text ?? "";

                if (tb.SelectionEnd > tb.SelectionStart)
                {
                    // Wrap selection with bracket pair
                    var selected = current[tb.SelectionStart..tb.SelectionEnd];

                    // [[ ]] → wiki link wrap
                    if (e.Text == "[" && caret > 0 && current[caret - 1] == '[')
                    {
                        _suppressChange = true;
                        tb.Text = current[..tb.SelectionStart] + "[" + selected + "]]" + current[tb.SelectionEnd..];
                        tb.SelectionStart = caret + 1;
                        tb.SelectionEnd = caret + 1 + selected.Length;
                        _suppressChange = false;
                        // Handled, so the TextBox does not also replace the selection with the
                        // typed "[".
                        e.Handled = true;
                    }
                }
                else
                {
                    // [ typed after [ → auto-insert ]]
                    if (e.Text == "[" && caret > 0 && caret <= current.Length
                        && current[caret - 1] == '[')
                    {
                        // Posted so it runs after the TextBox has inserted the typed "[": "[" then
                        // "[" gives "[[" with the caret at 2, then "[[]]" with the caret still at
                        // 2, between the pairs.
                        Dispatcher.UIThread.Post(() =>
                        {
                            var currentText = tb.Text ?? "";
                            var idx = tb.SelectionStart;
                            _suppressChange = true;
                            tb.Text = currentText[..idx] + "]]" + currentText[idx..];
                            tb.SelectionStart = idx;
                            tb.SelectionEnd = idx;
                            _suppressChange = false;
                        });
                    }
                }
            }

            // Backtick pairing
            if (e.Text == "`")
            {
                // Also posted to run after insertion: the typed backtick gets a second one at the
                // caret, leaving the caret between them.
                Dispatcher.UIThread.Post(() =>
                {
                    var text = tb.Text ?? "";
                    var idx = tb.SelectionStart;
                    _suppressChange = true;
                    tb.Text = text[..idx] + "`" + text[idx..];
                    tb.SelectionStart = idx;
                    tb.SelectionEnd = idx;
                    _suppressChange = false;
                });
            }
        }, RoutingStrategies.Tunnel);

        return tb;
    }

    /// <summary>
    /// Appends at the end and focuses at once, unlike InsertBlockAfter, which defers the focus.
    /// </summary>
    private void AddNewBlock(BlockType type, string text)
    {
        var block = CreateEditableBlockWithOverlay(type, text);
        _blocks.Add(block);
        _blocksPanel?.Children.Add(block.Control);
        block.Editor?.Focus();
    }

    /// <summary>
    /// An index at or past the last block appends; an index of -1 inserts at position 0, or appends
    /// when the list is empty.
    /// </summary>
    private void InsertBlockAfter(int index, BlockType type, string text)
    {
        var block = CreateEditableBlockWithOverlay(type, text);
        if (index + 1 < _blocks.Count)
        {
            _blocks.Insert(index + 1, block);
            _blocksPanel?.Children.Insert(index + 1, block.Control);
        }
        else
        {
            _blocks.Add(block);
            _blocksPanel?.Children.Add(block.Control);
        }
        // Focus is posted so the key event that triggered the insert finishes first and the new
        // box is attached before it takes focus.
        Dispatcher.UIThread.Post(() => block.Editor?.Focus());
    }

    /// <summary>
    /// Creates a block whose editable TextBox lies over a formatted overlay (SelectableTextBlock).
    /// While the TextBox is focused the overlay is hidden and the raw text is shown;
    /// on blur the overlay is updated and shown again.
    /// </summary>
    private EditableBlock CreateEditableBlockWithOverlay(BlockType type, string text)
    {
        // Headings get a plain TextBox with no overlay: the editor is also the block's control, at
        // size 22 bold.
        if (type == BlockType.Heading)
        {
            var headingEditor = CreateEditableTextBox(text, 22, FontWeight.Bold);
            return new EditableBlock(BlockType.Heading, headingEditor, headingEditor);
        }

        // All other types share size 14 and a line height of 24 on both layers, so the overlay
        // lines up under the editor's text.
        var editor = CreateEditableTextBox(text, 14, FontWeight.Normal);
        editor.LineHeight = 24;

        var overlay = CreateFormattedOverlay(text, 14);
        overlay.LineHeight = 24;

        var container = new Panel { Margin = new Thickness(0, 3, 0, 3) };
        editor.Margin = new Thickness(0);
        // The overlay is added first and the editor second, so the editor lies on top and still
        // receives clicks while its text is transparent.
        container.Children.Add(overlay);
        container.Children.Add(editor);

        editor.GotFocus += (_, _) =>
        {
            overlay.IsVisible = false;
            editor.Foreground = GetBrush("TextPrimary");
        };
        editor.LostFocus += (_, _) =>
        {
            overlay.IsVisible = true;
            // When not focused, the editor's glyphs turn transparent and the formatted overlay
            // shows through; the overlay is refreshed from the raw text before a possible reparse.
            editor.Foreground = Brushes.Transparent;
            UpdateFormattedOverlay(overlay, editor.Text ?? "", 14);
            ReparseBlockIfNeeded(editor);
        };

        // An empty block shows the editor rather than an empty overlay, so the caret stays visible
        // when the block is opened.
        if (string.IsNullOrEmpty(text))
        {
            editor.Foreground = GetBrush("TextPrimary");
            overlay.IsVisible = false;
        }
        else
        {
            editor.Foreground = Brushes.Transparent;
        }

        return new EditableBlock(type, editor, container);
    }

    /// <summary>
    /// Checks if the current editor text is a complete markdown syntax line
    /// (e.g. starts with "## ") and converts the block type accordingly.
    /// </summary>
    private void ReparseBlockIfNeeded(TextBox tb)
    {
        // Leading and trailing whitespace is trimmed before the prefix checks and before parsing.
        var text = tb.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(text)) return;

        var idx = _blocks.FindIndex(b => b.Editor == tb);
        if (idx < 0) return;

        var currentType = _blocks[idx].Type;

        // Only reparse paragraphs — if user typed a full markdown line
        string? prefix = null;
        // The chosen prefix only decides whether parsing is tried; the new block type comes from
        // what Markdig parses, not from the prefix.
        if (currentType == BlockType.Paragraph && text.StartsWith("# ")) prefix = "# ";
        else if (currentType == BlockType.Paragraph && text.StartsWith("## ")) prefix = "## ";
        else if (currentType == BlockType.Paragraph && text.StartsWith("### ")) prefix = "### ";
        else if (currentType == BlockType.Paragraph && text.StartsWith("> ")) prefix = "> ";
        else if (currentType == BlockType.Paragraph && text.StartsWith("- ")) prefix = "- ";
        else if (currentType == BlockType.Paragraph && Regex.IsMatch(text, @"^\d+\.\s")) prefix = "1. ";
        else if (currentType == BlockType.Paragraph && text == "---") prefix = "---";

        if (prefix == null) return;

        try
        {
            // For example, a paragraph reading "## Intro" becomes "## Intro\n", whose first parsed
            // block is handed to ConvertBlock; the replacement only happens when the converted
            // type differs from Paragraph.
            var src = text + "\n";
            var doc = Markdig.Markdown.Parse(src, Pipeline);
            var firstBlock = doc.FirstOrDefault();
            if (firstBlock is null) return;

            var newBlock = ConvertBlock(firstBlock, src);
            if (newBlock is null) return;
            if (newBlock.Type == currentType) return;

            // Replace the block entirely
            _suppressChange = true;
            // Removal and insertion use the same index in both collections, keeping them aligned.
            _blocksPanel?.Children.Remove(_blocks[idx].Control);
            _blocks.RemoveAt(idx);
            _blocks.Insert(idx, newBlock);
            _blocksPanel?.Children.Insert(idx, newBlock.Control);
            // The paragraph's further lines stay below the new block as they parse.
            foreach (var rest in doc.Skip(1))
            {
                if (ConvertBlock(rest, src) is not { } restBlock) continue;
                // Each further block is placed directly after the previous one, so a paragraph "#
                // A\nbody" becomes a heading followed by a paragraph, in source order.
                _blocks.Insert(++idx, restBlock);
                _blocksPanel?.Children.Insert(idx, restBlock.Control);
            }
            Text = SerializeToMarkdown();
            _suppressChange = false;
        }
        catch { }
    }

    // ═══ Block management ═══

    private void RemoveBlock(int index)
    {
        // Out-of-range indexes and the last remaining block are ignored, so the list never becomes
        // empty.
        if (index < 0 || index >= _blocks.Count) return;
        if (_blocks.Count <= 1) return;

        _blocksPanel?.Children.Remove(_blocks[index].Control);
        _blocks.RemoveAt(index);

        // Focus moves to the block above, or to the new first block when index 0 was removed; for
        // example, removing block 3 puts the caret at the end of block 2.
        var focusIndex = Math.Max(0, index - 1);
        var target = _blocks[focusIndex].Editor;
        if (target != null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                target.Focus();
                target.SelectionStart = target.Text?.Length ?? 0;
                target.SelectionEnd = target.Text?.Length ?? 0;
            });
        }

        _suppressChange = true;
        Text = SerializeToMarkdown();
        _suppressChange = false;
    }

    // ═══ Serialization ═══

    private string SerializeToMarkdown()
    {
        var sb = new StringBuilder();

        // Frontmatter is written first, followed by a blank line; a value already ending in a
        // newline does not receive the extra empty line.
        if (_frontmatter is not null)
        {
            sb.AppendLine(_frontmatter);
            if (!_frontmatter.EndsWith("\n")) sb.AppendLine();
        }

        foreach (var block in _blocks)
        {
            var txt = block.Editor?.Text ?? "";
            // A block supplying its own Markdown delegate wins over the per-type layout below.
            if (block.Markdown?.Invoke() is { } md)
            {
                sb.AppendLine(md);
                sb.AppendLine();
                continue;
            }

            switch (block.Type)
            {
                case BlockType.Heading:
                    // A level-2 heading "Intro" is written as "## Intro" followed by a blank line.
                    var prefix = new string('#', block.HeadingLevel) + " ";
                    sb.AppendLine(prefix + txt);
                    sb.AppendLine();
                    break;
                case BlockType.Paragraph:
                    sb.AppendLine(txt);
                    sb.AppendLine();
                    break;
                case BlockType.Code:
                    var lang = block.Lang ?? "";
                    sb.AppendLine($"```{lang}");
                    sb.AppendLine(txt);
                    sb.AppendLine("```");
                    sb.AppendLine();
                    break;
                case BlockType.Quote:
                    // Each line of a quote gets its own "> " marker.
                    foreach (var line in txt.Split('\n'))
                        sb.AppendLine("> " + line);
                    sb.AppendLine();
                    break;
                case BlockType.BulletList:
                    sb.AppendLine(txt);
                    sb.AppendLine();
                    break;
                case BlockType.OrderedList:
                    sb.AppendLine(txt);
                    sb.AppendLine();
                    break;
                case BlockType.ThematicBreak:
                    sb.AppendLine("---");
                    sb.AppendLine();
                    break;
                case BlockType.Math:
                    sb.AppendLine(txt);
                    sb.AppendLine();
                    break;
            }
        }

        // Trailing whitespace is trimmed and a single newline is appended, so the output ends in
        // exactly one line break whatever the last block added.
        return sb.ToString().TrimEnd() + "\n";
    }

    // ═══ Link detection ═══

    private static string? FindLinkAtCursor(TextBox tb)
    {
        // Checks run in order wiki link, markdown link, bare URL, and the first match covering the
        // caret wins.
        var text = tb.Text ?? "";
        var offset = tb.SelectionStart;
        if (string.IsNullOrEmpty(text) || offset < 0) return null;

        // Match [[wiki-link]]
        var wikiPattern = @"\[\[[^\]]+\]\]";
        foreach (Match m in Regex.Matches(text, wikiPattern))
        {
            // The end bound is inclusive, so a caret just after the closing brackets still counts:
            // in "see [[Home]] now" any caret from 4 to 12 returns "[[Home]]".
            if (offset >= m.Index && offset <= m.Index + m.Length)
                return m.Value;
        }

        // Match [label](url)
        var mdPattern = @"\[[^\]]+\]\([^\)]+\)";
        foreach (Match m in Regex.Matches(text, mdPattern))
        {
            if (offset >= m.Index && offset <= m.Index + m.Length)
            {
                // For a markdown link only the text inside the parentheses is returned, not the
                // label.
                var urlMatch = Regex.Match(m.Value, @"\]\(([^\)]+)\)");
                if (urlMatch.Success) return urlMatch.Groups[1].Value;
            }
        }

        // Match bare http(s)://url
        var httpPattern = @"https?://\S+";
        // A bare URL runs up to the next whitespace character.
        foreach (Match m in Regex.Matches(text, httpPattern))
        {
            if (offset >= m.Index && offset <= m.Index + m.Length)
                return m.Value;
        }

        return null;
    }

    /// <summary>
    /// Internal links carry the target as given to WikiLinkClicked; external ones get an extra
    /// browser entry. Every menu ends with a copy entry.
    /// </summary>
    private ContextMenu CreateLinkContextMenu(string url, bool isInternal)
    {
        var menu = new ContextMenu();

        var openItem = new MenuItem
        {
            Header = isInternal
                ? L.GetString("Editor_FollowLink")
                : L.GetString("Editor_OpenLink")
        };
        openItem.Click += (_, _) =>
        {
            if (isInternal)
                WikiLinkClicked?.Invoke(url);
            else
                LinkClicked?.Invoke(url);
        };
        menu.Items.Add(openItem);

        if (!isInternal)
        {
            var externalItem = new MenuItem
            {
                Header = L.GetString("Editor_OpenInBrowser")
            };
            externalItem.Click += (_, _) =>
            {
                // Hands a web or mail address to the OS shell; a path or another scheme could start a
                // program, so it is not opened. A failure to launch is ignored.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
                    return;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            };
            menu.Items.Add(externalItem);
        }

        var copyItem = new MenuItem
        {
            Header = L.GetString("Editor_CopyLink")
        };
        // Does nothing when the control has no top level.
        copyItem.Click += async (_, _) =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(url);
        };
        menu.Items.Add(copyItem);

        return menu;
    }

    // ═══ Add paragraph button ═══

    private Button CreateAddParagraphButton()
    {
        // Not focusable, so clicking it does not take focus away from the block being edited.
        return new Button
        {
            Content = L.GetString("Editor_AddParagraph"),
            FontSize = 10,
            Padding = new Thickness(6, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = SolidColorBrush.Parse("#9CA3AF"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0),
        };
    }

    // ═══ Scroll preservation on block type change ═══

    private double SaveScrollPosition()
    {
        // Returns 0 when there is no scroll viewer.
        return _scrollViewer?.Offset.Y ?? 0;
    }

    private void RestoreScrollPosition(double offset)
    {
        // Defer restore to after layout so scroll bounds are recalculated
        if (_scrollViewer != null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // The horizontal offset is kept; only the vertical position is restored.
                _scrollViewer.Offset = new Vector(_scrollViewer.Offset.X, offset);
            });
        }
    }

    // ═══ Formatting toolbar public API ═══

    private EditableBlock? FocusedBlock => _focusedBlockIndex >= 0 && _focusedBlockIndex < _blocks.Count
        ? _blocks[_focusedBlockIndex]
        : null;

    /// <summary>Wraps selected text in the focused block with prefix and suffix.</summary>
    public void WrapSelection(string prefix, string suffix)
    {
        var block = FocusedBlock;
        if (block?.Editor == null) return;
        var editor = block.Editor;
        var text = editor.Text ?? "";
        // A selection made right to left has its end before its start.
        var start = Math.Min(editor.SelectionStart, editor.SelectionEnd);
        var end = Math.Max(editor.SelectionStart, editor.SelectionEnd);
        var selLength = end - start;

        if (selLength > 0)
        {
            // Toggle: if selection has both prefix (before) and suffix (after), unwrap
            var selection = text.Substring(start, selLength);
            // The two Substring lengths reduce to prefix.Length and suffix.Length. With "**" on
            // both sides, "a **b** c" with "b" selected at 4 to 5 unwraps to "a b c" with "b"
            // selected at 2 to 3.
            if (start >= prefix.Length && end + suffix.Length <= text.Length
                && text.Substring(start - prefix.Length, start - (start - prefix.Length)) == prefix
                && text.Substring(end, end + suffix.Length - end) == suffix)
            {
                editor.Text = text[..(start - prefix.Length)] + selection + text[(end + suffix.Length)..];
                editor.SelectionStart = start - prefix.Length;
                editor.SelectionEnd = start - prefix.Length + selLength;
                return;
            }

            // Wrapping "b" in "abc" with "**" gives "a**b**c", and the selection moves to 3 to 4,
            // still over "b".
            editor.Text = text[..start] + prefix + selection + suffix + text[end..];
            editor.SelectionStart = start + prefix.Length;
            editor.SelectionEnd = start + prefix.Length + selLength;
        }
        else
        {
            // With no selection the pair is inserted empty and the caret placed between: "ab" with
            // the caret at 1 becomes "a****b" with the caret at 3.
            editor.Text = text[..start] + prefix + suffix + text[start..];
            editor.SelectionStart = start + prefix.Length;
            editor.SelectionEnd = start + prefix.Length;
        }
    }

    /// <summary>Inserts a new paragraph below the focused block.</summary>
    public void InsertNewLine()
    {
        // Without a recorded focus, the paragraph goes after the last block.
        var idx = _focusedBlockIndex >= 0 ? _focusedBlockIndex : _blocks.Count - 1;
        InsertBlockAfter(idx, BlockType.Paragraph, "");
    }

    /// <summary>Scrolls the heading block with the given index (0 = the note's first heading) to the top of the view.</summary>
    public void ScrollToHeading(int index)
    {
        // The index counts heading blocks only; an index past the last heading does nothing.
        if (_blocks.Where(b => b.Type == BlockType.Heading).ElementAtOrDefault(index)?.Control is { } heading)
            heading.BringIntoView(new Rect(0, 0, heading.Bounds.Width, _scrollViewer?.Viewport.Height ?? heading.Bounds.Height));
    }

    /// <summary>Converts the focused paragraph to a heading with the given level.</summary>
    public void ConvertToHeading(int level)
    {
        var block = FocusedBlock;
        if (block?.Editor == null) return;
        // The scroll offset is saved before the swap and restored afterwards, after layout has
        // run.
        var scrollPos = SaveScrollPosition();
        var text = block.Editor.Text ?? "";
        var idx = _focusedBlockIndex;
        _blocksPanel?.Children.Remove(block.Control);
        _blocks.RemoveAt(idx);

        // The text is reparsed with the heading marks prepended: level 2 and "Intro" give "##
        // Intro\n".
        var src = new string('#', level) + " " + text + "\n";
        var doc = Markdig.Markdown.Parse(src, Pipeline);
        if (doc.FirstOrDefault() is Markdig.Syntax.HeadingBlock heading)
        {
            var newBlock = CreateHeadingBlock(heading);
            _blocks.Insert(idx, newBlock);
            _blocksPanel?.Children.Insert(idx, newBlock.Control);
            newBlock.Editor?.Focus();
            // A heading holds one line: the block's further lines stay below it as they parse.
            foreach (var rest in doc.Skip(1))
            {
                // Lines after the first parse as their own blocks and are placed after the heading
                // in order, so "a\nb" at level 1 becomes heading "a" followed by paragraph "b".
                if (ConvertBlock(rest, src) is not { } restBlock) continue;
                _blocks.Insert(++idx, restBlock);
                _blocksPanel?.Children.Insert(idx, restBlock.Control);
            }
        }

        // Rewritten once after the whole swap, with the flag raised so the TextChanged handler
        // skips it.
        _suppressChange = true;
        Text = SerializeToMarkdown();
        _suppressChange = false;
        RestoreScrollPosition(scrollPos);
    }
}
