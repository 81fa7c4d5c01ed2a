/*
 * Turns an HTML attachment into plain text with regular expressions. Script and style blocks are
 * removed along with their contents, every remaining tag becomes a space, entities are decoded and
 * whitespace is normalized. Reading errors are returned as Failed.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Synenia.Mail.AttachmentExtractor;

public sealed class HtmlTextExtractor : IAttachmentTextExtractor
{
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// The backreference makes the closing tag match the opening one, and the lazy .*? ends each
    /// block at its first closing tag.
    /// </summary>
    private static readonly Regex BlockKillRegex = new(
        @"<(script|style)[^>]*>.*?</\1>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    public bool CanExtract(string fileName, string? contentType)
    {
        if (!string.IsNullOrEmpty(contentType) &&
            contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return fileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ExtractionResult> ExtractAsync(Stream input, string fileName, string? contentType, CancellationToken ct = default)
    {
        try
        {
            // UTF-8 is assumed unless a byte order mark says otherwise, and leaveOpen keeps the
            // caller's stream undisposed.
            using var reader = new StreamReader(input, System.Text.Encoding.UTF8, true, 4096, leaveOpen: true);
            var raw = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            var noScripts = BlockKillRegex.Replace(raw, " ");
            // Tags become a space rather than nothing, so "a<br>b" yields "a b" instead of "ab".
            var noTags = HtmlTagRegex.Replace(noScripts, " ");
            // Entities are decoded after the tags are removed, so an encoded "&lt;" stays as text
            // and is not taken for a tag.
            var decoded = WebUtility.HtmlDecode(noTags);
            var norm = PdfTextExtractor.NormalizeWhitespace(decoded);
            return string.IsNullOrWhiteSpace(norm) ? ExtractionResult.Empty() : ExtractionResult.Ok(norm);
        }
        catch (Exception ex)
        {
            return ExtractionResult.Failed(ex.Message);
        }
    }
}
