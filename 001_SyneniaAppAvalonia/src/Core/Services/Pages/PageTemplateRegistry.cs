/*
 * Keeps the page templates: a built-in one plus one per HTML file in the vault's Pages/_templates
 * folder. Each reload replaces the whole user list, and lookups fall back to the built-in
 * template.
 */
using Synenia.App.Core.Models.Pages;

namespace Synenia.App.Core.Services.Pages;

/// <summary>The page templates: the built-in "document" plus the vault's own in Pages/_templates/*.html.</summary>
public class PageTemplateRegistry
{
    /// <summary>
    /// PagesService.Render fills the {{title}}, {{description}} and {{content}} placeholders.
    /// </summary>
    public static readonly PageTemplate Document = new("document", "Document",
        "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{{title}}</title><meta name=\"description\" content=\"{{description}}\">" +
        "<style>body{font-family:system-ui,sans-serif;max-width:760px;margin:40px auto;padding:0 16px;line-height:1.6}</style></head>\n" +
        "<body>\n{{content}}\n</body></html>\n");

    private List<PageTemplate> _user = new();

    public async Task ReloadUserTemplatesAsync(string? vaultFolder)
    {
        var list = new List<PageTemplate>();
        var dir = vaultFolder is null ? null : Path.Combine(vaultFolder, "Pages", "_templates");
        // With no vault or no templates folder the list stays empty, so a reload also clears
        // templates read before.
        if (dir is not null && Directory.Exists(dir))
            foreach (var file in Directory.EnumerateFiles(dir, "*.html").Order())
            {
                var id = Path.GetFileNameWithoutExtension(file);
                list.Add(new PageTemplate(id, id, await File.ReadAllTextAsync(file)));
            }
        _user = list;
    }

    /// <summary>
    /// Only a user file named exactly document.html replaces the built-in template, because this
    /// comparison is case-sensitive.
    /// </summary>
    public IEnumerable<PageTemplate> All() => _user.Any(t => t.Id == Document.Id) ? _user : _user.Prepend(Document);

    /// <summary>
    /// The id match ignores case. A null, missing or unknown id gets the built-in Document.
    /// </summary>
    public PageTemplate Get(string? id) => All().FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Document;
}
