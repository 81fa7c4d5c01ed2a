namespace Synenia.App.Core.Services.Cdp;

/// <summary>Chromium-based browsers the agent can drive over the DevTools protocol.</summary>
public enum BrowserType
{
    Chrome,
    Edge,
    Brave,
    Chromium,
}

/// <summary>An installed browser: its executable, display name and type.</summary>
public sealed record BrowserInfo(string Path, string Name, BrowserType Type);
