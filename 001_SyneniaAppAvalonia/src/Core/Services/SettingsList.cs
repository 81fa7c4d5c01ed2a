using System.Collections.ObjectModel;

namespace Synenia.App.Core.Services;

/// <summary>An editable list of strings kept under one settings key: adding and removing save it at once.</summary>
public class SettingsList : ObservableCollection<string>
{
    private readonly ConfigurationService _config;
    private readonly string _key;

    public SettingsList(ConfigurationService config, string key) : base(config.GetList(key))
    {
        _config = config;
        _key = key;
    }

    /// <summary>Adds the trimmed value unless it is empty or already listed; true when it was added.</summary>
    public bool TryAdd(string value)
    {
        value = value.Trim();
        if (value.Length == 0 || Contains(value)) return false;
        Add(value);
        _config.SetList(_key, this);
        return true;
    }

    public void TryRemove(string? value)
    {
        if (value != null && Remove(value)) _config.SetList(_key, this);
    }
}
