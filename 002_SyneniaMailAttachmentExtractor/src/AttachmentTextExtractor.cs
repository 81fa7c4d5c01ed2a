/*
 * Sends an attachment to the first extractor in the list whose CanExtract accepts its file name or
 * content type, so list order sets priority. Input larger than MaxFileSizeBytes is returned as
 * Unsupported before any parsing. A seekable stream is checked by its Length, while a non-seekable
 * one is first buffered into memory with a capped copy and checked afterwards. Only the first
 * match is tried, and its result is returned as is, even when it is Failed or Empty.
 */
using System.IO;

namespace Synenia.Mail.AttachmentExtractor;

public sealed class AttachmentTextExtractor : IAttachmentTextExtractor
{
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes; the messages divide by 1024 twice to print 25 MB.
    /// </summary>
    public const long MaxFileSizeBytes = 25L * 1024 * 1024;

    private readonly IReadOnlyList<IAttachmentTextExtractor> _extractors;

    public AttachmentTextExtractor(IEnumerable<IAttachmentTextExtractor>? extractors = null)
    {
        _extractors = (extractors ?? DefaultPipeline()).ToList();
    }

    public static IEnumerable<IAttachmentTextExtractor> DefaultPipeline()
    {
        return new IAttachmentTextExtractor[]
        {
            new PdfTextExtractor(),
            new DocxTextExtractor(),
            new XlsxTextExtractor(),
            new HtmlTextExtractor(),
            new PlainTextExtractor(),
        };
    }

    public bool CanExtract(string fileName, string? contentType)
    {
        return _extractors.Any(x => x.CanExtract(fileName, contentType));
    }

    public async Task<ExtractionResult> ExtractAsync(Stream input, string fileName, string? contentType, CancellationToken ct = default)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));

        if (input.CanSeek && input.Length > MaxFileSizeBytes)
        {
            return ExtractionResult.Unsupported($"File exceeds {MaxFileSizeBytes / 1024 / 1024} MB extractor limit.");
        }

        foreach (var x in _extractors)
        {
            if (!x.CanExtract(fileName, contentType)) continue;

            Stream target = input;
            MemoryStream? owned = null;
            // The memory copy gives the chosen extractor a stream it can rewind, and the finally
            // below disposes it once extraction ends.
            if (!input.CanSeek)
            {
                owned = new MemoryStream();
                await CopyWithLimitAsync(input, owned, MaxFileSizeBytes, ct).ConfigureAwait(false);
                if (owned.Length > MaxFileSizeBytes)
                {
                    owned.Dispose();
                    return ExtractionResult.Unsupported($"File exceeds {MaxFileSizeBytes / 1024 / 1024} MB extractor limit.");
                }
                owned.Position = 0;
                target = owned;
            }

            try
            {
                return await x.ExtractAsync(target, fileName, contentType, ct).ConfigureAwait(false);
            }
            finally
            {
                owned?.Dispose();
            }
        }

        return ExtractionResult.Unsupported($"No extractor matches '{fileName}' / '{contentType}'.");
    }

    /// <summary>
    /// Stops right after the chunk that pushes the total past limit, so dst may hold up to one
    /// buffer more than limit; that is enough for the caller's Length check to detect oversize
    /// without reading the rest of src.
    /// </summary>
    private static async Task CopyWithLimitAsync(Stream src, Stream dst, long limit, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            if (total > limit) return;
        }
    }
}
