using System.ComponentModel;
using Synenia.App.Core.Abstractions;

namespace Synenia.App.Core.Services;

/// <summary>Bindable string lookup (Instance[key]); Refresh makes every binding read its string again after a language switch.</summary>
public sealed class LocalizationSource : INotifyPropertyChanged
{
    public static LocalizationSource Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => L.GetString(key);

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
}
