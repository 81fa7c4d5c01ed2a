namespace Synenia.App.Core.Services;

/// <summary>Resolves [[WikiLinks]] between the project's notes and caches them for the graph.</summary>
public class WikiLinkService
{
    public void InvalidateCache() => throw new NotImplementedException();
}
