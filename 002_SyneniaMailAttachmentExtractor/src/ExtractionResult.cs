namespace Synenia.Mail.AttachmentExtractor;

/// <summary>
/// Outcome of one extraction: the status, the text (empty unless Ok) and, for Unsupported or
/// Failed, the reason.
/// </summary>
public sealed record ExtractionResult(ExtractionStatus Status, string Text, string? Reason)
{
    public static ExtractionResult Ok(string text) => new(ExtractionStatus.Ok, text, null);

    public static ExtractionResult Empty() => new(ExtractionStatus.Empty, string.Empty, null);

    public static ExtractionResult Unsupported(string reason) => new(ExtractionStatus.Unsupported, string.Empty, reason);

    public static ExtractionResult Failed(string reason) => new(ExtractionStatus.Failed, string.Empty, reason);
}
