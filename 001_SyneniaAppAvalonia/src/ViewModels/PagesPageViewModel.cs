/*
 * Backs a page-editing tab: it holds the pages and templates from the page service, an editor
 * buffer with the selected page's Markdown source, and a preview path that the UI follows.
 * ReloadAsync fills both lists; InitializeAsync first sets up the page layout and user templates
 * and then calls it. Choosing a page reads its source from disk and points the preview at its
 * built HTML. Any edit sets IsDirty, which enables saving. Vault open and close events re-run
 * initialisation or empty the tab, and build events refresh the preview when they match the
 * selected page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models.Pages;
using Synenia.App.Core.Services.Pages;
using Synenia.App.Core.Services.Vault;
using Serilog;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>
/// Pages-Tab: Markdown-Editor und Vorschau.
/// </summary>
public sealed partial class PagesPageViewModel : ObservableObject
{
    private readonly PagesService _pages;
    private readonly PageTemplateRegistry _templates;
    private readonly VaultLifecycleService _vault;
    private readonly ILogger _logger = Log.ForContext<PagesPageViewModel>();

    /// <summary>
    /// Changing the selection re-evaluates whether Save and Delete can run, and the generated
    /// change handler loads that page into the editor.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyCanExecuteChangedFor(nameof(DeleteCommand))] private PageDocument? _selectedPage;
    [ObservableProperty] private string _editorContent = string.Empty;
    [ObservableProperty] private string? _previewPath;
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private bool _hasVault;
    /// <summary>
    /// Save is enabled only while this is true and a page is selected.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool _isDirty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _newSlug = string.Empty;
    [ObservableProperty] private string? _builtAtLabel;

    public PagesPageViewModel(
        PagesService pages,
        PageTemplateRegistry templates,
        VaultLifecycleService vault)
    {
        _pages = pages;
        _templates = templates;
        _vault = vault;
        // These subscriptions let the tab follow builds and vault changes that happen outside this
        // view model.
        _pages.PageBuilt += OnPageBuilt;
        _vault.VaultOpened += OnVaultOpened;
        _vault.VaultClosing += OnVaultClosing;
    }

    /// <summary>Event nach Vorschau-Aktualisierung; UI navigiert WebView.</summary>
    public event Action<string?>? PreviewPathChanged;

    public ObservableCollection<PageDocument> Pages { get; } = new();
    public ObservableCollection<PageTemplate> Templates { get; } = new();

    public async Task InitializeAsync()
    {
        HasVault = _pages.HasVault;
        if (!HasVault)
        {
            Notice = L.GetString("Pages_NoVault");
            Pages.Clear();
            Templates.Clear();
            return;
        }

        // Layout or template failures are only logged, so the page list below is still reloaded.
        try
        {
            await _pages.EnsureLayoutAsync();
            await _templates.ReloadUserTemplatesAsync(SafeVaultFolder());
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Pages-Layout konnte nicht aufgesetzt werden");
        }

        await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        IsBusy = true;
        try
        {
            Templates.Clear();
            foreach (var t in _templates.All()) Templates.Add(t);

            Pages.Clear();
            foreach (var page in await _pages.ListPagesAsync())
                Pages.Add(page);

            Notice = Pages.Count == 0 ? L.GetString("Pages_NoPages") : null;

            // The selection is matched by slug, ignoring case, so the same page stays selected
            // after the reload. If its slug is gone, the first page is selected, or null when the
            // list is empty.
            if (SelectedPage is not null)
            {
                var match = Pages.FirstOrDefault(p => string.Equals(p.Slug, SelectedPage.Slug, StringComparison.OrdinalIgnoreCase));
                SelectedPage = match ?? Pages.FirstOrDefault();
            }
            else
            {
                SelectedPage = Pages.FirstOrDefault();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveAsync()
    {
        if (SelectedPage is null) return;
        IsBusy = true;
        try
        {
            // Saves the editor text as it is now. The returned document then replaces the old
            // entry, so the list and the selection hold the same instance.
            var saved = await _pages.SavePageAsync(SelectedPage.Slug, EditorContent);
            var idx = Pages.IndexOf(SelectedPage);
            if (idx >= 0) Pages[idx] = saved;
            SelectedPage = saved;
            // Clears the dirty flag after the selection change, because re-selecting reloads the
            // editor text from disk.
            IsDirty = false;
            UpdatePreviewPath(_pages.HtmlPathFor(saved.Slug));
            UpdateBuiltAt(saved.Slug);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Save fehlgeschlagen");
            Notice = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanSave() => SelectedPage is not null && IsDirty;

    [RelayCommand]
    public async Task CreateNewAsync()
    {
        if (!_pages.HasVault) return;

        // Trims and lowercases the slug, so "  MyPage " becomes "mypage" before validation and the
        // duplicate check.
        var slug = (NewSlug ?? string.Empty).Trim().ToLowerInvariant();
        if (!PagesService.IsValidSlug(slug))
        {
            Notice = L.GetString("Pages_SlugInvalid");
            return;
        }
        // The duplicate check only looks at the pages currently loaded.
        if (Pages.Any(p => string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase)))
        {
            Notice = L.GetString("Pages_SlugExists");
            return;
        }

        IsBusy = true;
        try
        {
            // Starter content is front matter with the slug as title and the document template,
            // followed by a heading.
            var initial = $"---\ntitle: {slug}\ntemplate: document\ndescription:\n---\n\n# {slug}\n\nSchreibe hier deinen Markdown-Inhalt.";
            var saved = await _pages.SavePageAsync(slug, initial);
            // The new page is appended at the end of the list, not sorted in.
            Pages.Add(saved);
            SelectedPage = saved;
            NewSlug = string.Empty;
            Notice = null;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Anlegen fehlgeschlagen");
            Notice = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    public async Task DeleteAsync()
    {
        if (SelectedPage is null) return;
        IsBusy = true;
        try
        {
            var slug = SelectedPage.Slug;
            await _pages.DeletePageAsync(slug);
            // The index is taken before removal so a neighbour can be selected. With three pages,
            // deleting index 2 leaves two, Math.Min(2, 1) gives 1, and the new last page is
            // selected.
            var idx = Pages.IndexOf(SelectedPage);
            Pages.Remove(SelectedPage);
            SelectedPage = Pages.Count > 0 ? Pages[Math.Min(idx, Pages.Count - 1)] : null;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Löschen fehlgeschlagen");
            Notice = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool HasSelection() => SelectedPage is not null;

    /// <summary>
    /// Build notifications for pages other than the selected one are ignored; paths are compared
    /// ignoring case.
    /// </summary>
    private void OnPageBuilt(string htmlPath)
    {
        if (SelectedPage is null) return;
        if (string.Equals(_pages.HtmlPathFor(SelectedPage.Slug), htmlPath, StringComparison.OrdinalIgnoreCase))
        {
            // Cache-Buster: zweiter Verlauf-Eintrag pro Bau.
            UpdatePreviewPath(null);
            UpdatePreviewPath(htmlPath);
            // The label is refreshed from the rebuilt file's timestamp.
            UpdateBuiltAt(SelectedPage.Slug);
        }
    }

    /// <summary>
    /// This is an async void event handler, so its exceptions are caught here; no caller awaits it.
    /// </summary>
    private async void OnVaultOpened()
    {
        try { await InitializeAsync(); }
        catch (Exception ex) { _logger.Warning(ex, "Pages-Init nach VaultOpened fehlgeschlagen"); }
    }

    /// <summary>
    /// Setting the selection to null also clears the editor, the preview and the build label
    /// through the change handler.
    /// </summary>
    private void OnVaultClosing()
    {
        HasVault = false;
        Pages.Clear();
        Templates.Clear();
        SelectedPage = null;
        Notice = L.GetString("Pages_NoVault");
    }

    partial void OnSelectedPageChanged(PageDocument? value)
    {
        if (value is null)
        {
            EditorContent = string.Empty;
            UpdatePreviewPath(null);
            IsDirty = false;
            BuiltAtLabel = null;
            return;
        }
        // Assigning the editor text fires OnEditorContentChanged, which sets IsDirty. The reset
        // must therefore come after it.
        EditorContent = ReadSourceOrEmpty(value.SourcePath);
        IsDirty = false;
        UpdatePreviewPath(_pages.HtmlPathFor(value.Slug));
        UpdateBuiltAt(value.Slug);
    }

    partial void OnEditorContentChanged(string value)
    {
        // Text changes with no page selected, such as the clearing above, do not count as edits.
        if (SelectedPage is null) return;
        IsDirty = true;
    }

    /// <summary>
    /// The event fires on every call, even when PreviewPath keeps its value. This is what lets the
    /// null-then-path sequence reach the UI.
    /// </summary>
    private void UpdatePreviewPath(string? path)
    {
        PreviewPath = path;
        PreviewPathChanged?.Invoke(path);
    }

    /// <summary>
    /// Shows the local last-write time of the built HTML. A missing file or any error clears the
    /// label.
    /// </summary>
    private void UpdateBuiltAt(string slug)
    {
        try
        {
            var p = _pages.HtmlPathFor(slug);
            if (!string.IsNullOrEmpty(p) && File.Exists(p))
            {
                var ts = File.GetLastWriteTime(p);
                BuiltAtLabel = L.GetString("Pages_BuiltAt", ts.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            else
                BuiltAtLabel = null;
        }
        catch { BuiltAtLabel = null; }
    }

    /// <summary>
    /// A missing or unreadable source file opens as an empty editor rather than failing.
    /// </summary>
    private static string ReadSourceOrEmpty(string path)
    {
        try { return File.ReadAllText(path); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns null when no vault is open or when reading the folder throws.
    /// </summary>
    private string? SafeVaultFolder()
    {
        if (!_vault.IsOpen) return null;
        try { return _vault.CurrentVaultFolder; }
        catch { return null; }
    }
}
