using System.Collections.Generic;
using System.Linq;
using Serilog;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.Services;

/// <summary>
/// Avalonia implementation of ILocalizationProvider.
///
/// Design: strings are stored in plain Dictionary<string,string> instances
/// (one per language) and copied into a dictionary merged into the application resources.
///
/// The provider is wired into L (the static localization bridge).
/// </summary>
public partial class AvaloniaLocalizationService : ILocalizationProvider
{
    private static readonly ILogger _logger = Log.ForContext<AvaloniaLocalizationService>();

    public static readonly IReadOnlyDictionary<string, Dictionary<string, string>> AllStrings = new Dictionary<string, Dictionary<string, string>>
    {
        ["de"] = StringsDe(),
        ["en"] = StringsEn(),
        ["it"] = StringsIt(),
        ["es"] = StringsEs(),
    };

    private readonly Dictionary<string, string> _englishFallback = AllStrings["en"];
    private readonly ConfigurationService _config;
    private string _currentLanguage;
    private Dictionary<string, string> _strings = new();
    // Shared by every instance, so a later instance replaces the strings an earlier one put in place.
    private static global::Avalonia.Controls.ResourceDictionary? _resources;

    public string CurrentLanguage => _currentLanguage;

    public AvaloniaLocalizationService(ConfigurationService config)
    {
        _config = config;

        var saved = _config.GetSetting("App:Language") ?? "en";
        // An unknown saved code falls back to English here but is not rewritten to the config, so
        // it is read again on the next start.
        _currentLanguage = AllStrings.ContainsKey(saved) ? saved : "en";
        _strings = AllStrings[_currentLanguage];

        // Wire into the static localization bridge so L.T() works app-wide.
        L.SetProvider(this);

        ApplyToResources();

        _logger.Information(
            "Localization initialized — active: {Lang}, available: {Available} ({Counts})",
            _currentLanguage,
            string.Join(", ", AllStrings.Keys),
            string.Join(", ", AllStrings.Select(kv => $"{kv.Key}={kv.Value.Count}")));
    }

    public string GetString(string key, params object[] args)
    {
        // Lookup order is active language, then English, then the key itself in brackets, so a
        // missing entry shows up visibly instead of throwing.
        string value = _strings.TryGetValue(key, out var v) ? v : _englishFallback.GetValueOrDefault(key, $"[{key}]");
        // Skip format eval for plain strings — avoids FormatException when the
        // localized string contains format-like patterns (e.g. {braces}, %_d).
        return args.Length > 0 ? string.Format(value, args) : value;
    }

    public void SetLanguage(string languageCode)
    {
        if (string.IsNullOrEmpty(languageCode) || !AllStrings.TryGetValue(languageCode, out var newStrings))
        {
            _logger.Warning("Unknown language code '{Code}' — ignored", languageCode);
            return;
        }

        // Same-language requests return before the config write and resource refresh, so
        // re-selecting the active language costs nothing.
        if (languageCode == _currentLanguage) return;

        _currentLanguage = languageCode;
        _strings = newStrings;

        _config.UpdateSetting("App:Language", languageCode);
        ApplyToResources();

        _logger.Information("Language switched to {Lang}", languageCode);
    }

    // ── private ──────────────────────────────────────────────────────────────

    private void ApplyToResources()
    {
        var app = global::Avalonia.Application.Current;
        // Without a running Application there is nothing to fill; the strings still serve
        // GetString through _strings.
        if (app is null) return;

        // English is written first, so a key missing from the active language shows its English
        // text, as GetString does. The strings fill a dictionary of their own that replaces the
        // previous one in the merged dictionaries, so the window is notified of the swap, not of
        // every string.
        var strings = new global::Avalonia.Controls.ResourceDictionary();
        foreach (var kv in _englishFallback.Concat(_strings))
        {
            strings[kv.Key] = kv.Value;
        }
        var merged = app.Resources.MergedDictionaries;
        var index = merged.IndexOf(_resources!);
        if (index < 0) merged.Add(strings);
        else merged[index] = strings;
        _resources = strings;
    }
}
