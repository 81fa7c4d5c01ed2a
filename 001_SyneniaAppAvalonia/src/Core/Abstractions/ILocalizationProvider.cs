namespace Synenia.App.Core.Abstractions;

/// <summary>Source of the UI strings in the active language.</summary>
public interface ILocalizationProvider
{
    string CurrentLanguage { get; }
    string GetString(string key, params object[] args);
    void SetLanguage(string languageCode);
}
