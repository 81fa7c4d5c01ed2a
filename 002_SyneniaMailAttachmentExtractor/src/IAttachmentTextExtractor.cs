/*
 * Defines the contract each extractor follows: a name-and-type check, then asynchronous extraction
 * returning an ExtractionResult.
 */
namespace Synenia.Mail.AttachmentExtractor;

public enum ExtractionStatus
{
    Ok,
    Empty,
    Unsupported,
    Failed,
}

public interface IAttachmentTextExtractor
{
    bool CanExtract(string fileName, string? contentType);

    Task<ExtractionResult> ExtractAsync(
        Stream input,
        string fileName,
        string? contentType,
        CancellationToken ct = default);
}
