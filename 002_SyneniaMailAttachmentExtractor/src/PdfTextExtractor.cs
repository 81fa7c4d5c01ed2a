/*
 * Extracts PDF text page by page with PdfPig from an in-memory copy of the input, skipping blank
 * pages. It also holds NormalizeWhitespace, which the Word, Excel and HTML extractors reuse on
 * their output.
 */
using System.Text;
using UglyToad.PdfPig;

namespace Synenia.Mail.AttachmentExtractor;

public sealed class PdfTextExtractor : IAttachmentTextExtractor
{
    public bool CanExtract(string fileName, string? contentType)
    {
        if (!string.IsNullOrEmpty(contentType) &&
            contentType.StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public Task<ExtractionResult> ExtractAsync(Stream input, string fileName, string? contentType, CancellationToken ct = default)
    {
        try
        {
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            ms.Position = 0;

            using var pdf = PdfDocument.Open(ms);
            var sb = new StringBuilder(8192);
            foreach (var page in pdf.GetPages())
            {
                // Checked once per page, so a cancel takes effect between pages and returns
                // Failed.
                if (ct.IsCancellationRequested) return Task.FromResult(ExtractionResult.Failed("cancelled"));
                var t = page.Text;
                if (string.IsNullOrWhiteSpace(t)) continue;
                sb.AppendLine(t.Trim());
                // This blank separator line is dropped later by NormalizeWhitespace, which
                // discards empty lines.
                sb.AppendLine();
            }
            var text = NormalizeWhitespace(sb.ToString());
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
    /// Trims each line, drops empty lines and collapses every run of whitespace, tabs included,
    /// into one space. For example, the line "  a \t b \r" becomes "a b", and a line holding only
    /// "\r" vanishes. Lines end in \n only, and null or all-whitespace input gives an empty string.
    /// </summary>
    internal static string NormalizeWhitespace(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var lines = s.Split('\n');
        var sb = new StringBuilder(s.Length);
        foreach (var raw in lines)
        {
            var x = raw.Trim();
            if (x.Length == 0) continue;
            bool prevSpace = false;
            foreach (var ch in x)
            {
                if (char.IsWhiteSpace(ch))
                {
                    if (!prevSpace) sb.Append(' ');
                    prevSpace = true;
                }
                else
                {
                    sb.Append(ch);
                    prevSpace = false;
                }
            }
            sb.Append('\n');
        }
        return sb.ToString().Trim();
    }
}
