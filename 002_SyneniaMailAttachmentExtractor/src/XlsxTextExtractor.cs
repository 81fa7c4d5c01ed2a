/*
 * Dumps every worksheet of an Excel workbook as text, each under a "# name" header line, reading
 * at most 5,000 rows and 100 columns of its used range. Rows are tab-joined with leading and
 * trailing blank cells cut. The whole text then passes through NormalizeWhitespace, which turns
 * tabs into spaces and drops blank lines.
 */
using System.Text;
using ClosedXML.Excel;

namespace Synenia.Mail.AttachmentExtractor;

public sealed class XlsxTextExtractor : IAttachmentTextExtractor
{
    private const string XlsxContentType =
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    private const int MaxRowsPerSheet = 5_000;
    private const int MaxColsPerSheet = 100;

    public bool CanExtract(string fileName, string? contentType)
    {
        if (!string.IsNullOrEmpty(contentType) &&
            contentType.StartsWith(XlsxContentType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);
    }

    public Task<ExtractionResult> ExtractAsync(Stream input, string fileName, string? contentType, CancellationToken ct = default)
    {
        try
        {
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            ms.Position = 0;

            using var wb = new XLWorkbook(ms);
            var sb = new StringBuilder(8192);
            foreach (var ws in wb.Worksheets)
            {
                if (ct.IsCancellationRequested) return Task.FromResult(ExtractionResult.Failed("cancelled"));

                sb.Append("# ").AppendLine(ws.Name);
                var used = ws.RangeUsed();
                // RangeUsed is null for a sheet with no used cells, so only its header is written.
                if (used is null)
                {
                    sb.AppendLine();
                    continue;
                }

                // The caps count from the used range's top-left cell, not from A1, and Cell(r, c)
                // below is also relative to that range.
                int rows = Math.Min(used.RowCount(), MaxRowsPerSheet);
                int cols = Math.Min(used.ColumnCount(), MaxColsPerSheet);
                for (int r = 1; r <= rows; r++)
                {
                    int firstPresent = -1;
                    int lastPresent = -1;
                    var rowValues = new string[cols];
                    for (int c = 1; c <= cols; c++)
                    {
                        var cellText = SafeCellString(used.Cell(r, c));
                        if (!string.IsNullOrWhiteSpace(cellText))
                        {
                            if (firstPresent < 0) firstPresent = c;
                            lastPresent = c;
                        }
                        rowValues[c - 1] = cellText;
                    }
                    if (firstPresent < 0) continue;

                    // Only the span from the first to the last non-blank cell is kept, and inner
                    // blanks stay as empty fields. For example, cells "", "x", "", "y", "" give
                    // firstPresent 2 and lastPresent 4, so "x", "", "y" are joined as x, two tabs,
                    // y.
                    var slice = new string[lastPresent - firstPresent + 1];
                    Array.Copy(rowValues, firstPresent - 1, slice, 0, slice.Length);
                    sb.AppendLine(string.Join("\t", slice));
                }
                sb.AppendLine();
            }

            var text = PdfTextExtractor.NormalizeWhitespace(sb.ToString());
            return Task.FromResult(string.IsNullOrWhiteSpace(text)
                ? ExtractionResult.Empty()
                : ExtractionResult.Ok(text));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ExtractionResult.Failed(ex.Message));
        }
    }

    /// <summary>
    /// Falls back from GetString to Value.ToString and then to an empty string, so one unreadable
    /// cell does not fail the sheet. Newlines and tabs become spaces so that a cell cannot split
    /// its row or add a field.
    /// </summary>
    private static string SafeCellString(IXLCell cell)
    {
        try
        {
            return cell.GetString().Replace('\n', ' ').Replace('\t', ' ').Trim();
        }
        catch
        {
            try
            {
                return cell.Value.ToString().Replace('\n', ' ').Replace('\t', ' ').Trim();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
