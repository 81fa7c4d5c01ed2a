namespace Synenia.App.Core.Abstractions;

/// <summary>Shows the agent's audit log for a project.</summary>
public interface IAgentAuditDialogService
{
    Task ShowAsync(string projectPath);
}
