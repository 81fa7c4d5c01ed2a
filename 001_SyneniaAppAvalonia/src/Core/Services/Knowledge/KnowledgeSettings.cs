using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.Services.Knowledge;

/// <summary>Settings of the knowledge base shown in Settings; the ignored folders are kept in the configuration.</summary>
public partial class KnowledgeSettings : ObservableObject
{
    public KnowledgeSettings(ConfigurationService config) => IgnoredDirs = new(config, "Knowledge:IgnoredDirs");

    public SettingsList IgnoredDirs { get; }

    /// <summary>The folder name typed in the add box.</summary>
    [ObservableProperty] private string _newIgnoredDir = "";

    [RelayCommand]
    private void AddIgnoredDir()
    {
        if (IgnoredDirs.TryAdd(NewIgnoredDir)) NewIgnoredDir = "";
    }

    [RelayCommand]
    private void RemoveIgnoredDir(string? dir) => IgnoredDirs.TryRemove(dir);
}
