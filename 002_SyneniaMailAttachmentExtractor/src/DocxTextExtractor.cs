/*
 * Pulls readable text out of a Word document by copying the input into memory, opening it
 * read-only as an Open XML package and walking the direct children of the body. The text runs of a
 * paragraph are joined into one line, and each table row becomes its non-empty cells joined by
 * tabs. The result then goes through the shared whitespace normalizer, and any exception is
 * reported as Failed.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Synenia.Mail.AttachmentExtractor;

public sealed class DocxTextExtractor : IAttachmentTextExtractor
{
    private const string DocxContentType =
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document";

    public bool CanExtract(string fileName, string? contentType)
    {
        if (!string.IsNullOrEmpty(contentType) &&
            contentType.StartsWith(DocxContentType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return fileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);
    }

    public Task<ExtractionResult> ExtractAsync(Stream input, string fileName, string? contentType, CancellationToken ct = default)
    {
        try
        {
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            ms.Position = 0;

            using var doc = WordprocessingDocument.Open(ms, isEditable: false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body is null) return Task.FromResult(ExtractionResult.Empty());

            var sb = new StringBuilder(4096);
            // Only direct children of the body are visited, so block content that is neither a
            // Paragraph nor a Table at this level is skipped.
            foreach (var el in body.Elements())
            {
                // Cancellation yields a Failed result rather than an exception.
                if (ct.IsCancellationRequested) return Task.FromResult(ExtractionResult.Failed("cancelled"));

                if (el is Paragraph p)
                {
                    var line = string.Concat(p.Descendants<Text>().Select(t => t.Text));
                    if (!string.IsNullOrWhiteSpace(line)) sb.AppendLine(line.Trim());
                }
                else if (el is Table tbl)
                {
                    foreach (var row in tbl.Elements<TableRow>())
                    {
                        // Empty cells are dropped, so cells A, blank, B give A and B joined by one
                        // tab, and NormalizeWhitespace later turns that tab into a single space
                        // and removes the blank line added after each table.
                        var cells = row.Elements<TableCell>()
                            .Select(c => string.Concat(c.Descendants<Text>().Select(t => t.Text)).Trim())
                            .Where(s => s.Length > 0);
                        var line = string.Join("\t", cells);
                        if (line.Length > 0) sb.AppendLine(line);
                    }
                    sb.AppendLine();
                }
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
}
