using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Avalonia.Services;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.ViewModels.Vault;

/// <summary>
/// Haelt die aktuell geladene Sprache und bietet einen Command zum Wechseln.
/// Nach dem Wechsel feuert <see cref="LocalizationSource.Refresh"/>, sodass alle
/// gebundenen Strings neu vom Lookup gezogen werden.
/// Die Sprache wird global in <see cref="AvaloniaLocalizationService"/> gespiegelt,
/// sodass alle Klartext-Notices es mitbekommen.
/// </summary>
public partial class LanguageSwitcherViewModel : ObservableObject
{
    private readonly AvaloniaLocalizationService _localization;

    public LanguageSwitcherViewModel(AvaloniaLocalizationService localization)
    {
        _localization = localization;
        CurrentCode = localization.CurrentLanguage;
    }

    public IReadOnlyList<LanguageOption> Languages { get; } = new[]
    {
        new LanguageOption("de", "Deutsch"),
        new LanguageOption("en", "English"),
        new LanguageOption("it", "Italiano"),
        new LanguageOption("es", "Español"),
    };

    /// <summary>
    /// "en" is only the default; the constructor replaces it with the service's current language.
    /// </summary>
    [ObservableProperty] private string _currentCode = "en";

    [RelayCommand]
    private void Pick(string? code)
    {
        // An empty code or the language already in use does nothing, which avoids a needless
        // refresh of every bound string.
        if (string.IsNullOrEmpty(code) || code == CurrentCode) return;
        // The service is switched before the refresh so that the refresh reads strings in the new
        // language.
        _localization.SetLanguage(code);
        CurrentCode = code;
        LocalizationSource.Instance.Refresh();
    }

    public sealed record LanguageOption(string Code, string Label);
}
