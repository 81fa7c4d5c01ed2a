namespace Synenia.App.Core.Abstractions;

/// <summary>Shows the platform's file and folder pickers.</summary>
public interface IFileDialogService
{
    Task<string[]?> ShowOpenFileDialogAsync(string title);
    Task<string?> ShowOpenFolderDialogAsync(string title, string? initialDirectory = null);
}
