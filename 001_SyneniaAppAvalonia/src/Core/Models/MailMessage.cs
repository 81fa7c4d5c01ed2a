/*
 * Carries one received mail's sender, subject and time. Snippet, BodyText and BodyHtml stay null
 * until set.
 */
namespace Synenia.App.Core.Models;

/// <summary>A received mail message.</summary>
public sealed class MailMessage
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string Subject { get; set; } = "";
    public DateTime Received { get; set; }
    public string? Snippet { get; set; }
    public string? BodyText { get; set; }
    public string? BodyHtml { get; set; }
}
