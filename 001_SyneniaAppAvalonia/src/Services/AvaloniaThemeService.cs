/*
 * Maps the stored light, dark or system choice onto the application's requested theme variant and
 * reports whether the theme actually shown is dark. The choice is read from settings at
 * construction and written back on every change.
 */
using Avalonia;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.Services;

/// <summary>Applies and stores the light/dark mode and the theme family of the running Application.</summary>
public partial class AvaloniaThemeService : ObservableObject
{
    private readonly ConfigurationService _config;
    private ThemeMode _currentMode;

    public AvaloniaThemeService(ConfigurationService config)
    {
        _config = config;
        // A missing or unparseable setting falls back to Light.
        _currentMode = Enum.TryParse<ThemeMode>(_config.GetSetting("UI:ThemeMode"), out var mode) ? mode : ThemeMode.Light;
        Apply();
        // IsDark is re-announced whenever the shown variant changes, which also covers System mode
        // following the OS.
        if (Application.Current is { } app)
            app.ActualThemeVariantChanged += (_, _) => OnPropertyChanged(nameof(IsDark));
    }

    public ThemeMode CurrentMode
    {
        get => _currentMode;
        set
        {
            // SetProperty returns false for an unchanged value, so nothing is saved or applied in
            // that case.
            if (!SetProperty(ref _currentMode, value)) return;
            _config.UpdateSetting("UI:ThemeMode", value.ToString());
            Apply();
            OnPropertyChanged(nameof(IsDark));
        }
    }

    [ObservableProperty] private ThemeFamily _currentFamily = ThemeFamily.Synenia;

    public bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    private void Apply()
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = _currentMode switch
        {
            ThemeMode.Dark => ThemeVariant.Dark,
            ThemeMode.System => ThemeVariant.Default,
            _ => ThemeVariant.Light,
        };
    }
}
