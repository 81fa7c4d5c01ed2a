namespace Synenia.App.Core.Models.Pages;

/// <summary>An HTML frame a page is rendered into; {{title}}, {{description}} and {{content}} are filled in.</summary>
public sealed record PageTemplate(string Id, string Name, string Html);
