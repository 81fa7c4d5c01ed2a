namespace Synenia.App.Core.Abstractions;

/// <summary>Shows info, error and confirmation message boxes.</summary>
public interface IMessageDialogService
{
    Task ShowInfoAsync(string message, string title);
    Task ShowErrorAsync(string message, string title);
    Task<bool> ShowConfirmAsync(string message, string title);
}
