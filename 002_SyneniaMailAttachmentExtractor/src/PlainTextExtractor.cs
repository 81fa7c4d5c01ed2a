/*
 * Reads text-like attachments whole and returns them trimmed at both ends, keeping inner line
 * breaks and spacing because NormalizeWhitespace is not applied.
 */
using System.Text;

namespace Synenia.Mail.AttachmentExtractor;

public sealed class PlainTextExtractor : IAttachmentTextExtractor
{
    private static readonly string[] Extensions = new[]
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".log", ".json", ".xml", ".yaml", ".yml", ".ini"
    };

    public bool CanExtract(string fileName, string? contentType)
    {
        if (!string.IsNullOrEmpty(contentType))
        {
            if (contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
                contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) ||
                contentType.StartsWith("application/xml", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        foreach (var ext in Extensions)
        {
            if (fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public async Task<ExtractionResult> ExtractAsync(Stream input, string fileName, string? contentType, CancellationToken ct = default)
    {
        try
        {
            // A byte order mark overrides the UTF-8 default, and the stream is left open for the
            // caller to dispose.
            using var reader = new StreamReader(input, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
            var text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(text)
                ? ExtractionResult.Empty()
                : ExtractionResult.Ok(text.Trim());
        }
        catch (Exception ex)
        {
            return ExtractionResult.Failed(ex.Message);
        }
    }
}
