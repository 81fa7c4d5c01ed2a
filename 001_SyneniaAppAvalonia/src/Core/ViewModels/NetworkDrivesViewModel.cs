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
    public ObservableCollection<string> EditFileExtensions { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEditDialogOpen;
    [ObservableProperty] private NetworkDrive? _editingDrive;

    [RelayCommand]
    private Task Initialize()
    {
        IsLoading = true;
        Drives.Clear();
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
            EditingDrive.FileExtensions = EditFileExtensions.ToList();
            Save();
        }
        IsEditDialogOpen = false;
    }

    [RelayCommand]
    private Task StartSync(NetworkDrive drive) => throw new NotImplementedException();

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
