/*
 * Manages network shares that are mirrored into local folders, persisting the whole list as one
 * JSON string under a single setting. Initialize loads that list into Drives; the add dialog
 * gathers a path, label, extension filter and top-level folder choice into a new NetworkDrive, and
 * the edit dialog works on a copy of one drive's extensions until it closes. StartSync copies
 * matching files on a worker thread and records counts and status on the drive. Adding, removing,
 * editing and syncing a drive each end in Save, which rewrites the full list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Network drives page: the configured drives, their file-type filters and the edit panel.</summary>
public partial class NetworkDrivesViewModel : ObservableObject
{
    private const string SettingKey = "NetworkDrives:Items";
    private readonly ConfigurationService _config;

    public NetworkDrivesViewModel(ConfigurationService config) => _config = config;

    public ObservableCollection<NetworkDrive> Drives { get; } = new();
    public ObservableCollection<string> FileExtensions { get; } = new();
    /// <summary>
    /// Working copy for the edit dialog; the drive's own list is replaced only when CloseEditDialog
    /// runs.
    /// </summary>
    public ObservableCollection<string> EditFileExtensions { get; } = new();
    public ObservableCollection<NetworkDriveFolder> Folders { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEditDialogOpen;
    [ObservableProperty] private NetworkDrive? _editingDrive;
    [ObservableProperty] private bool _isAddDialogOpen;
    [ObservableProperty] private string _newDriveLabel = "";
    [ObservableProperty] private string _newDrivePath = "";
    [ObservableProperty] private string _newFileExtension = "";

    [RelayCommand]
    private Task Initialize()
    {
        IsLoading = true;
        Drives.Clear();
        // A blank setting leaves Drives empty, and JSON that deserializes to null is treated the
        // same way.
        var json = _config.GetSetting(SettingKey);
        if (!string.IsNullOrWhiteSpace(json))
            foreach (var drive in JsonConvert.DeserializeObject<List<NetworkDrive>>(json) ?? new())
                Drives.Add(drive);
        IsLoading = false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ShowEditDialog(NetworkDrive drive)
    {
        EditingDrive = drive;
        EditFileExtensions.Clear();
        foreach (var ext in drive.FileExtensions)
            EditFileExtensions.Add(ext);
        IsEditDialogOpen = true;
    }

    [RelayCommand]
    private void CloseEditDialog()
    {
        if (EditingDrive is not null)
        {
            // Commits the working copy into the drive object passed to ShowEditDialog, then
            // persists; with no drive set, closing only hides the dialog.
            EditingDrive.FileExtensions = EditFileExtensions.ToList();
            Save();
        }
        IsEditDialogOpen = false;
    }

    [RelayCommand]
    private void OpenAddDialog()
    {
        NewDriveLabel = NewDrivePath = NewFileExtension = "";
        FileExtensions.Clear();
        Folders.Clear();
        IsAddDialogOpen = true;
    }

    [RelayCommand] private void CloseAddDialog() => IsAddDialogOpen = false;

    /// <summary>Lists the share's top-level folders as pick rows, all selected.</summary>
    [RelayCommand]
    private void LoadFolders()
    {
        Folders.Clear();
        // A path that does not exist or cannot be reached leaves the list empty; rows are sorted
        // by full path, which within one parent orders them by name.
        if (Directory.Exists(NewDrivePath))
            foreach (var dir in Directory.GetDirectories(NewDrivePath).Order())
                Folders.Add(new NetworkDriveFolder { Name = Path.GetFileName(dir) });
    }

    [RelayCommand] private void SelectAllFolders() { foreach (var f in Folders) f.IsSelected = true; }
    [RelayCommand] private void DeselectAllFolders() { foreach (var f in Folders) f.IsSelected = false; }

    [RelayCommand] private void AddFileExtension() => AddExtension(FileExtensions);
    [RelayCommand] private void EditAddFileExtension() => AddExtension(EditFileExtensions);

    private void AddExtension(ObservableCollection<string> target)
    {
        // Normalizes input so " PDF" becomes ".pdf", the lowercase dotted form StartSync compares
        // file extensions against.
        var ext = NewFileExtension.Trim().ToLowerInvariant();
        if (ext.Length == 0) return;
        if (!ext.StartsWith('.')) ext = "." + ext;
        if (!target.Contains(ext)) target.Add(ext);
        NewFileExtension = "";
    }

    [RelayCommand]
    private void AddDrive()
    {
        if (string.IsNullOrWhiteSpace(NewDrivePath)) return;
        // Without a label the last path segment names the drive: "\\server\share\" is trimmed to
        // "\\server\share" and yields "share".
        var name = string.IsNullOrWhiteSpace(NewDriveLabel) ? Path.GetFileName(NewDrivePath.TrimEnd('/', '\\')) : NewDriveLabel.Trim();
        // SelectedFolders stays null when every row is selected, or when no rows were loaded,
        // which StartSync reads as no folder restriction; otherwise it holds the chosen names.
        Drives.Add(new NetworkDrive
        {
            ConnectionName = name,
            DrivePath = NewDrivePath.Trim(),
            LocalFolder = Path.Combine(_config.StoragePath, "NetworkDrives", name),
            FileExtensions = FileExtensions.ToList(),
            SelectedFolders = Folders.All(f => f.IsSelected) ? null : Folders.Where(f => f.IsSelected).Select(f => f.Name).ToList(),
        });
        Save();
        IsAddDialogOpen = false;
    }

    /// <summary>Copies the share's files with the chosen extensions (all when none are chosen) from the chosen
    /// top-level folders into the drive's local folder, keeping the folder structure, and reports the counts.</summary>
    [RelayCommand]
    private async Task StartSync(NetworkDrive drive)
    {
        drive.DisplaySyncStatus = "Synchronisiere...";
        try
        {
            // The directory walk and the copies run on a worker thread; the counts come back as a
            // tuple and are stored on the drive after the await.
            var (files, folders) = await Task.Run(() =>
            {
                var copied = 0;
                var dirs = new HashSet<string>();
                foreach (var file in Directory.EnumerateFiles(drive.DrivePath, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(drive.DrivePath, file);
                    var top = relative.Split(Path.DirectorySeparatorChar)[0];
                    // Files directly in the share root have top equal to relative and are always
                    // copied; for "Docs/x.pdf" the top is "Docs", skipped when SelectedFolders
                    // lacks it.
                    if (top != relative && drive.SelectedFolders is { } chosen && !chosen.Contains(top)) continue;
                    // Only the file's extension needs lowercasing, since the stored filter entries
                    // are already lowercase with a leading dot; existing target files are
                    // overwritten below.
                    if (drive.FileExtensions.Count > 0 && !drive.FileExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                    var target = Path.Combine(drive.LocalFolder, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, true);
                    // Counts distinct relative folders of copied files, the root as "": a.txt,
                    // Docs/x.pdf and Docs/y.pdf give 3 files in 2 folders.
                    dirs.Add(Path.GetDirectoryName(relative) ?? "");
                    copied++;
                }
                return (copied, dirs.Count);
            });
            drive.TotalFilesIndexed = files;
            drive.TotalFoldersIndexed = folders;
            drive.DisplaySyncStatus = $"Synchronisiert: {files} Dateien ({DateTime.Now:dd.MM.yyyy HH:mm})";
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown after some files were already copied, lands
            // here, and the counts keep their earlier values.
            drive.DisplaySyncStatus = "Fehler: " + ex.Message;
        }
        // Runs after both success and failure, so the drive list is persisted after every sync
        // attempt.
        Save();
    }

    [RelayCommand]
    private void RemoveDrive(NetworkDrive drive)
    {
        Drives.Remove(drive);
        Save();
    }

    [RelayCommand]
    private void RemoveFileExtension(string extension) => FileExtensions.Remove(extension);

    [RelayCommand]
    private void EditRemoveFileExtension(string extension) => EditFileExtensions.Remove(extension);

    private void Save() => _config.UpdateSetting(SettingKey, JsonConvert.SerializeObject(Drives.ToList()));
}
