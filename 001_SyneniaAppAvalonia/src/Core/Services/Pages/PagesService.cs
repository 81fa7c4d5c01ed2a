using System.Net;
using System.Text.RegularExpressions;
using Markdig;
using Synenia.App.Core.Models.Pages;
using Synenia.App.Core.Services.Vault;

namespace Synenia.App.Core.Services.Pages;

/// <summary>Markdown pages under Pages/ in the vault, each rendered on save into Pages/_site/&lt;slug&gt;.html.</summary>
public partial class PagesService
{
    /// <summary>
    /// Built once and shared by every render. The advanced extensions cover tables, task lists and
    /// similar Markdown syntax.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    private readonly VaultLifecycleService _vault;
    private readonly PageTemplateRegistry _templates;
    private readonly FrontmatterService _frontmatter = new();

    public PagesService(VaultLifecycleService vault, PageTemplateRegistry templates)
    {
        _vault = vault;
        _templates = templates;
    }

    public event Action<string>? PageBuilt;

    public bool HasVault => _vault.IsOpen;

    private string PagesRoot => Path.Combine(_vault.CurrentVaultFolder, "Pages");
    private string SiteRoot => Path.Combine(PagesRoot, "_site");

    /// <summary>
    /// A slug starts with a lowercase letter or digit, followed by lowercase letters, digits, '_'
    /// or '-'. For example "my-page_2" passes, while "My Page", "-x" and "a/b" fail, so a valid
    /// slug is always a single file name inside Pages.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]*$")]
    private static partial Regex SlugRegex();

    public static bool IsValidSlug(string slug) => SlugRegex().IsMatch(slug);

    public Task EnsureLayoutAsync()
    {
        Directory.CreateDirectory(PagesRoot);
        Directory.CreateDirectory(SiteRoot);
        Directory.CreateDirectory(Path.Combine(PagesRoot, "_templates"));
        return Task.CompletedTask;
    }

    public async Task<IEnumerable<PageDocument>> ListPagesAsync()
    {
        // Without a vault or before any page exists, the result is an empty list, not an error.
        if (!HasVault || !Directory.Exists(PagesRoot)) return [];
        var pages = new List<PageDocument>();
        foreach (var file in Directory.EnumerateFiles(PagesRoot, "*.md").Order())
            pages.Add(ToDocument(Path.GetFileNameWithoutExtension(file), file, await File.ReadAllTextAsync(file)));
        return pages;
    }

    public async Task<PageDocument> SavePageAsync(string slug, string content)
    {
        // Validation comes before EnsureLayoutAsync, so a rejected slug creates no folders or
        // files.
        if (!IsValidSlug(slug)) throw new ArgumentException($"Invalid slug '{slug}'.", nameof(slug));
        await EnsureLayoutAsync();
        var source = Path.Combine(PagesRoot, slug + ".md");
        await File.WriteAllTextAsync(source, content);
        var doc = ToDocument(slug, source, content);
        var html = HtmlPathFor(slug);
        // The Markdown source is written first, so it is kept even if rendering or writing the
        // HTML throws. PageBuilt fires only after both writes succeed.
        await File.WriteAllTextAsync(html, Render(doc.Title, content));
        PageBuilt?.Invoke(html);
        return doc;
    }

    public Task DeletePageAsync(string slug)
    {
        File.Delete(Path.Combine(PagesRoot, slug + ".md"));
        File.Delete(HtmlPathFor(slug));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Without an open vault this returns an empty string, not a path.
    /// </summary>
    public string HtmlPathFor(string slug) => HasVault ? Path.Combine(SiteRoot, slug + ".html") : "";

    private PageDocument ToDocument(string slug, string path, string content)
    {
        var props = _frontmatter.ParseProperties(_frontmatter.Parse(content).Frontmatter);
        // The title key is matched case-sensitively, and the first match wins.
        var title = props.FirstOrDefault(p => p.Key == "title")?.Value;
        // A missing or blank title falls back to the slug: a page "notes" with no title is listed
        // as "notes".
        return new PageDocument(slug, string.IsNullOrWhiteSpace(title) ? slug : title, path);
    }

    private string Render(string title, string content)
    {
        // The frontmatter is parsed again here so that only the body, without its frontmatter
        // block, goes to Markdig.
        var (fm, body) = _frontmatter.Parse(content);
        var props = _frontmatter.ParseProperties(fm);
        var template = _templates.Get(props.FirstOrDefault(p => p.Key == "template")?.Value);
        // Title and description are HTML-encoded, but the Markdig output goes in as markup.
        // Content is substituted last, so a literal {{title}} written in the page body stays as
        // written.
        return template.Html
            .Replace("{{title}}", WebUtility.HtmlEncode(title))
            .Replace("{{description}}", WebUtility.HtmlEncode(props.FirstOrDefault(p => p.Key == "description")?.Value ?? ""))
            .Replace("{{content}}", Markdig.Markdown.ToHtml(body, Pipeline));
    }
}
