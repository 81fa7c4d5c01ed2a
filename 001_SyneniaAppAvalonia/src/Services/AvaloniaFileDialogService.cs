/*
 * Opens the main window's file and folder pickers and returns local file system paths, or null
 * when there is no picker or nothing usable was chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Synenia.App.Core.Abstractions;

namespace Synenia.App.Avalonia.Services;

/// <summary>File and folder pickers through the main window's StorageProvider.</summary>
public class AvaloniaFileDialogService : IFileDialogService
{
    /// <summary>
    /// Null without a classic desktop lifetime or before a main window exists; both dialogs then
    /// return null at once.
    /// </summary>
    private static IStorageProvider? Storage
        => ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as TopLevel)?.StorageProvider;

    public async Task<string[]?> ShowOpenFileDialogAsync(string title)
    {
        if (Storage is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = false });
        // Picked items with no local path are dropped, so a cancelled dialog and a pick of only
        // non-local items both give null.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToArray();
        return paths.Length == 0 ? null : paths;
    }

    public async Task<string?> ShowOpenFolderDialogAsync(string title, string? initialDirectory = null)
    {
        if (Storage is not { } storage) return null;
        var options = new FolderPickerOpenOptions { Title = title };
        // The start folder is only suggested when it exists.
        if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            options.SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(initialDirectory);
        var folders = await storage.OpenFolderPickerAsync(options);
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
