namespace Synenia.App.Avalonia.Services;

/// <summary>Color scheme; the order matches the settings combo box (0=Light, 1=Dark, 2=System).</summary>
public enum ThemeMode
{
    Light,
    Dark,
    System,
}

/// <summary>Theme family (palette); the app ships one.</summary>
public enum ThemeFamily
{
    Synenia,
}
