/*
 * Builds the editor blocks for Markdig tables, lists, thematic breaks and other blocks that have
 * no dedicated editor. Tables and lists pair a read-only formatted overlay with a transparent
 * TextBox in one Panel, and focus swaps which of the two is visible. Cell edits call
 * SerializeToMarkdown to rewrite Text, and a table block's Markdown delegate reads the live cell
 * text each time it is called. Toolbar and paragraph buttons find their block's current position
 * in _blocks when clicked, then call RebuildTable or InsertBlockAfter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Synenia.App.Core.Abstractions;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

public partial class WysiwygEditorControl
{
EditableBlock CreateTableBlock(Table table)
{
 var rows = table.OfType<TableRow>().ToList();
 // Column count comes from the first row only, and falls back to two columns when the table has no
 // rows.
 var colCount = rows.FirstOrDefault()?.Count ?? 2;
        var aligns = table.ColumnDefinitions.Select(d => d.Alignment).ToList();

        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        for (var c = 0; c < colCount; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        }

        var cellData = new List<List<string>>();
        foreach (var row in rows)
        {
            var rowStrings = new List<string>();
            foreach (var cell in row.OfType<TableCell>())
            {
                var text = "";
                // Only paragraph children contribute text, and several paragraphs in one cell are
                // concatenated with no separator.
                foreach (var cellBlock in cell)
                {
                    if (cellBlock is ParagraphBlock pb)
                        text += GetInlineText(pb.Inline);
                }

                rowStrings.Add(text);
            }

            // Short rows are padded with empty strings so every row has at least colCount entries
            // and the grid stays rectangular.
            while (rowStrings.Count < colCount)
                rowStrings.Add("");
            cellData.Add(rowStrings);
        }

        // Ensure at least one empty row for new tables
        if (cellData.Count == 0)
        {
            cellData.Add(Enumerable.Repeat("", colCount).ToList());
        }

        var textBoxes = new List<List<TextBox>>();
        var ri = 0;
        foreach (var rowData in cellData)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var rowTextBoxes = new List<TextBox>();
            // Only the first row can be a header, and only if Markdig flagged it; the placeholder
            // row of an empty table is never a header because rows is empty.
            var isHeader = ri == 0 && rows.Count > 0 && rows[0].IsHeader;

            for (var ci = 0; ci < colCount; ci++)
            {
                // The bound check covers the case where a row has fewer cells than colCount;
                // longer rows are simply cut off at colCount.
                var cellText = ci < rowData.Count ? rowData[ci] : "";
                var cellTb = new TextBox
                {
                    Text = cellText,
                    FontSize = 12,
                    FontWeight = isHeader ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = Brushes.Transparent,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    TextWrapping = TextWrapping.Wrap
                };

                // Formatted overlay for this cell
                var cellOverlay = CreateFormattedOverlay(cellText, 12);
                if (isHeader) cellOverlay.FontWeight = FontWeight.SemiBold;

                // Stack overlay and textbox for cell
                var cellContainer = new Panel();
                cellContainer.Children.Add(cellOverlay);
                // The overlay is added first so the TextBox sits on top and receives input, while
                // its transparent foreground lets the overlay show through.
                cellContainer.Children.Add(cellTb);

                cellTb.GotFocus += (_, _) =>
                {
                    cellOverlay.IsVisible = false;
                    cellTb.Foreground = GetBrush("TextPrimary");
                };
                // On blur the overlay is rebuilt from the edited text, and the semibold weight is
                // set again afterwards, as it was at creation, so header cells keep their
                // emphasis.
                cellTb.LostFocus += (_, _) =>
                {
                    cellOverlay.IsVisible = true;
                    cellTb.Foreground = Brushes.Transparent;
                    UpdateFormattedOverlay(cellOverlay, cellTb.Text ?? "", 12);
                    if (isHeader) cellOverlay.FontWeight = FontWeight.SemiBold;
                };

                var cell = new Border
                {
                    BorderBrush = GetBrush("BorderDefault"),
                    BorderThickness = new Thickness(1),
                    Background = isHeader
                        ? GetBrush("AccentBlueSubtle")
                        : Brushes.Transparent,
                    Padding = new Thickness(8, 5),
                    Child = cellContainer
                };

                // Every keystroke reserializes the whole document; the flag is raised around the
                // assignment so this handler returns early while Text is being set, and it also
                // does nothing while _settling is true.
                cellTb.TextChanged += (_, _) =>
                {
                    if (_suppressChange || _settling) return;
                    _suppressChange = true;
                    Text = SerializeToMarkdown();
                    _suppressChange = false;
                };

                Grid.SetRow(cell, ri);
                Grid.SetColumn(cell, ci);
                grid.Children.Add(cell);
                rowTextBoxes.Add(cellTb);
            }

            textBoxes.Add(rowTextBoxes);
            ri++;
        }

        // Toolbar below table: add row, add column
        var tableToolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 2, 0, 0)
        };

        var addRowBtn = new Button
        {
            Content = L.GetString("Editor_AddRow"),
            FontSize = 10,
            Padding = new Thickness(6, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = SolidColorBrush.Parse("#3B82F6"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false
        };
        // The snapshot is read from the live text boxes rather than cellData, so edits made since
        // the table was built survive the rebuild. For example, a 2×3 table becomes 3×3 with a
        // blank last row.
        addRowBtn.Click += (_, _) =>
        {
            var newData = new List<List<string>>();
            foreach (var rowTbs in textBoxes)
            {
                newData.Add(rowTbs.Select(tb => tb.Text ?? "").ToList());
            }

            newData.Add(Enumerable.Repeat("", colCount).ToList());
            // The buttons take no focus, so the table to rebuild is the one holding this toolbar.
            _focusedBlockIndex = _blocks.FindIndex(b => b.Control == tableToolbar.Parent);
            RebuildTable(newData, aligns);
        };
        tableToolbar.Children.Add(addRowBtn);

        var addColBtn = new Button
        {
            Content = L.GetString("Editor_AddColumn"),
            FontSize = 10,
            Padding = new Thickness(6, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = SolidColorBrush.Parse("#3B82F6"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false
        };
        // Each existing row gets one extra empty cell; aligns is passed through unchanged, so it
        // keeps the original number of entries.
        addColBtn.Click += (_, _) =>
        {
            var newData = new List<List<string>>();
            foreach (var rowTbs in textBoxes)
            {
                var newRow = rowTbs.Select(tb => tb.Text ?? "").ToList();
                newRow.Add("");
                newData.Add(newRow);
            }

            _focusedBlockIndex = _blocks.FindIndex(b => b.Control == tableToolbar.Parent);
            RebuildTable(newData, aligns);
        };
        tableToolbar.Children.Add(addColBtn);

        var tableAddParaBtn = new Button
        {
            Content = L.GetString("Editor_AddParagraphAfter"),
            FontSize = 10,
            Padding = new Thickness(6, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = SolidColorBrush.Parse("#9CA3AF"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false
        };
        tableToolbar.Children.Add(tableAddParaBtn);

        var tablePanel = new StackPanel
        {
            Spacing = 0,
            Children = { grid, tableToolbar }
        };

        // The first cell becomes the block's text box; it is null only when colCount is zero,
        // because at least one row always exists by this point.
        var firstTb = textBoxes.Count > 0 && textBoxes[0].Count > 0 ? textBoxes[0][0] : null;
        var tableBlock = new EditableBlock(BlockType.Paragraph, firstTb, tablePanel, 2);
        // The delegate captures textBoxes, so each call serializes the cell text as it is at that
        // moment rather than the text parsed at creation.
        tableBlock.Markdown = () => TableToMarkdown(textBoxes.Select(r => r.Select(tb => tb.Text ?? "").ToList()).ToList(), aligns);

        // Track focus within table cells
        foreach (var cellTbList in textBoxes)
        {
            foreach (var ctb in cellTbList)
            {
                ctb.GotFocus += (_, _) =>
                {
                    // The index is looked up when focus arrives, so it stays correct after blocks
                    // are inserted or removed above the table.
                    _focusedBlockIndex = _blocks.IndexOf(tableBlock);
                };
            }
        }

        tableAddParaBtn.Click += (_, _) =>
        {
            // A negative index means the table is no longer in _blocks, and then the click does
            // nothing.
            var tableIdx = _blocks.IndexOf(tableBlock);
            if (tableIdx >= 0) InsertBlockAfter(tableIdx, BlockType.Paragraph, "");
        };

        return tableBlock;
    }

    EditableBlock CreateListBlock(ListBlock list, string? source = null)
    {
        var lines = new List<string>();
        var idx = 1;
        foreach (var item in list)
        {
            if (item is ListItemBlock lib)
            {
                // Ordered numbering restarts at 1 and counts only ListItemBlock children, so a
                // list of three items yields "1. ", "2. ", "3. ".
                var bullet = list.IsOrdered ? $"{idx}. " : "- ";
                var text = "";
                foreach (var child in lib)
                {
                    if (child is ParagraphBlock pb)
                        text += GetInlineText(pb.Inline);
                }

                lines.Add($"{bullet}{text}");
                idx++;
            }
        }

        // With the source at hand the list's own lines are edited, so nesting, markers and numbering stay.
        var joined = source is not null && list.Span.End < source.Length
            ? source[list.Span.Start..(list.Span.End + 1)].TrimEnd()
            : string.Join("\n", lines);
        var tb = CreateEditableTextBox(joined, 14, FontWeight.Normal);
        tb.LineHeight = 26;
        tb.Margin = new Thickness(8, 4, 0, 4);

        // Formatted overlay for list block
        var overlay = CreateFormattedOverlay(joined, 14);
        overlay.LineHeight = 26;

        // Stack overlay and textbox
        var listContainer = new Panel { Margin = new Thickness(8, 4, 0, 4) };
        // The margin set at creation moves to the container so the TextBox and the overlay start
        // at the same offset and their text lines up.
        tb.Margin = new Thickness(0);
        listContainer.Children.Add(overlay);
        listContainer.Children.Add(tb);

        // Focus: show TextBox
        tb.GotFocus += (_, _) =>
        {
            overlay.IsVisible = false;
            tb.Foreground = GetBrush("TextPrimary");
        };
        tb.LostFocus += (_, _) =>
        {
            overlay.IsVisible = true;
            tb.Foreground = Brushes.Transparent;
            UpdateFormattedOverlay(overlay, tb.Text ?? "", 14);
        };

        // Start with transparent TextBox foreground (overlay shows)
        tb.Foreground = Brushes.Transparent;

        var listAddParaBtn = CreateAddParagraphButton();

        var listPanel = new StackPanel
        {
            Spacing = 0,
            Children = { listContainer, listAddParaBtn }
        };

        // The block type follows the list kind, while the whole list is still edited as one
        // multi-line TextBox.
        var listBlock = new EditableBlock(
            list.IsOrdered ? BlockType.OrderedListItem : BlockType.UnorderedListItem, tb, listPanel, 2);

        listAddParaBtn.Click += (_, _) =>
        {
            var blockIdx = _blocks.IndexOf(listBlock);
            if (blockIdx >= 0) InsertBlockAfter(blockIdx, BlockType.Paragraph, "");
        };

        return listBlock;
    }

    EditableBlock CreateThematicBreak()
    {
        // The divider is focusable so it can receive KeyDown for Enter after a click has focused
        // it.
        var hr = new Border
        {
            BorderBrush = GetBrush("BorderDefault"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 12, 0, 12),
            Height = 1,
            Focusable = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        hr.PointerPressed += (_, e) =>
        {
            hr.Focus();
            // The index is recorded on every press, so a single click also marks the divider as
            // the focused block.
            _focusedBlockIndex = _blocks.FindIndex(b => b.Control == hr);
            // Double-click on divider → add paragraph after
            if (e.ClickCount >= 2)
            {
                var idx = _blocks.FindIndex(b => b.Control == hr);
                if (idx >= 0) InsertBlockAfter(idx, BlockType.Paragraph, "");
            }
        };
        hr.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                var idx = _blocks.FindIndex(b => b.Control == hr);
                if (idx >= 0) InsertBlockAfter(idx, BlockType.Paragraph, "");
                // Marking Enter handled stops the key from reaching parent handlers once the
                // paragraph has been inserted.
                e.Handled = true;
            }
        };

        // A divider has no text box; the Border itself is the block's control.
        return new EditableBlock(BlockType.ThematicBreak, null, hr, 2);
    }

    EditableBlock CreateRawBlock(Block block)
    {
        // Only leaf blocks yield text; container blocks fall back to an empty paragraph.
        var raw = block is LeafBlock lb ? GetLeafBlockText(lb) : "";
        var tb = CreateEditableTextBox(raw, 14, FontWeight.Normal);
        // The TextBox serves as both the editable field and the displayed control, with no
        // overlay.
        return new EditableBlock(BlockType.Paragraph, tb, tb, 2);
    }
}
