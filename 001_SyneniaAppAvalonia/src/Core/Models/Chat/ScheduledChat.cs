/*
 * Holds one scheduled chat prompt with its schedule settings, run count and list of past
 * executions. A new instance defaults to an active, one-time schedule at 09:00 with DayOfMonth 1,
 * no weekdays and no start or next-run date.
 */
namespace Synenia.App.Core.Models.Chat;

/// <summary>A chat prompt that runs on a schedule.</summary>
public sealed class ScheduledChat
{
    /// <summary>
    /// Guid in "N" format, 32 hex digits without hyphens, so each new chat gets a distinct id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string Prompt { get; set; } = "";
    public string Status { get; set; } = "Active";
    public string Frequency { get; set; } = "Once";
    public string ScheduleTime { get; set; } = "09:00";
    public List<DayOfWeek> Weekdays { get; set; } = new();
    public int DayOfMonth { get; set; } = 1;
    public DateTime? StartDate { get; set; }
    public int NotificationIndex { get; set; }
    public string? NotificationEmail { get; set; }
    public int RunCount { get; set; }
    public DateTime? NextRunAt { get; set; }
    public List<ScheduledChatExecution> Executions { get; set; } = new();
}

/// <summary>One run of a scheduled chat, with the LLM's reply.</summary>
public sealed record ScheduledChatExecution(bool? Success, DateTime ExecutedAt, string? ErrorMessage, long ExecutionTimeMs, string? Response = null);
