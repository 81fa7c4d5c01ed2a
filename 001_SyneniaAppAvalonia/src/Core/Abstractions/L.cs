namespace Synenia.App.Core.Abstractions;

/// <summary>Static bridge to the localization provider, so any code can look up a UI string.</summary>
public static class L
{
    private static ILocalizationProvider? _provider;

    public static void SetProvider(ILocalizationProvider provider) => _provider = provider;

    public static string GetString(string key, params object[] args)
        => _provider?.GetString(key, args) ?? (args.Length > 0 ? string.Format(key, args) : key);
}
