using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.Services.Knowledge;

/// <summary>Settings of the knowledge base shown in Settings; the ignored folders are kept in the configuration.</summary>
public partial class KnowledgeSettings : ObservableObject
{
    private readonly ConfigurationService _config;

    public KnowledgeSettings(ConfigurationService config)
    {
        _config = config;
        IgnoredDirs = new(JsonSerializer.Deserialize<List<string>>(config.GetSetting("Knowledge:IgnoredDirs") ?? "[]") ?? new());
    }

    public ObservableCollection<string> IgnoredDirs { get; }

    /// <summary>The folder name typed in the add box.</summary>
    [ObservableProperty] private string _newIgnoredDir = "";

    [RelayCommand]
    private void AddIgnoredDir()
    {
        var dir = NewIgnoredDir.Trim();
        if (dir.Length == 0 || IgnoredDirs.Contains(dir)) return;
        IgnoredDirs.Add(dir);
        _config.UpdateSetting("Knowledge:IgnoredDirs", JsonSerializer.Serialize(IgnoredDirs));
        NewIgnoredDir = "";
    }

    [RelayCommand]
    private void RemoveIgnoredDir(string? dir)
    {
        if (dir != null && IgnoredDirs.Remove(dir))
            _config.UpdateSetting("Knowledge:IgnoredDirs", JsonSerializer.Serialize(IgnoredDirs));
    }
}
