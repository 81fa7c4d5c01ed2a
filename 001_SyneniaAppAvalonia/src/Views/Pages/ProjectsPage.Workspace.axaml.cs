using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;
using Synenia.App.Avalonia.Services;
using HtmlAgilityPack;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using TextMateSharp.Grammars;
using Synenia.App.Avalonia.Views.Controls.WysiwygEditor;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    /// <summary>Parses a block-level HTML node into our custom list of Avalonia Inlines.</summary>
    private static void AppendInlines(HtmlNode node, InlineCollection target, bool bold, bool italic)
    {
        // Recursive walk. The bold and italic flags only accumulate on the way down, so
        // <b><i>x</i></b> yields one SemiBold Italic run. Code runs ignore both flags. Links keep
        // only their text; the target is dropped.
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Text)
            {
                var txt = System.Net.WebUtility.HtmlDecode(child.InnerText);
                // Empty text nodes are skipped, so no zero-length runs are added.
                if (!string.IsNullOrEmpty(txt))
                {
                    var run = new Run(txt);
                    if (bold) run.FontWeight = FontWeight.SemiBold;
                    if (italic) run.FontStyle = FontStyle.Italic;
                    target.Add(run);
                }
            }
            else if (child.NodeType == HtmlNodeType.Element)
            {
                string tag = child.Name.ToLowerInvariant();
                if (tag == "br")
                {
                    target.Add(new LineBreak());
                }
                else if (tag == "strong" || tag == "b")
                {
                    AppendInlines(child, target, true, italic);
                }
                else if (tag == "em" || tag == "i")
                {
                    AppendInlines(child, target, bold, true);
                }
                else if (tag == "code")
                {
                    var run = new Run(System.Net.WebUtility.HtmlDecode(child.InnerText))
                    {
                        FontFamily = new FontFamily("JetBrains Mono, Menlo, Consolas, monospace")
                    };
                    target.Add(run);
                }
                else if (tag == "a")
                {
                    var run = new Run(System.Net.WebUtility.HtmlDecode(child.InnerText))
                    {
                        Foreground = Brushes.SteelBlue,
                        TextDecorations = TextDecorations.Underline
                    };
                    if (bold) run.FontWeight = FontWeight.SemiBold;
                    if (italic) run.FontStyle = FontStyle.Italic;
                    target.Add(run);
                }
                else
                {
                    // For other nested tags, parse their children.
                    AppendInlines(child, target, bold, italic);
                }
            }
        }
    }

    /// <summary>
    /// Decoded and trimmed, so "&amp;amp; x " becomes "&amp; x".
    /// </summary>
    private static string HtmlText(HtmlNode node) => System.Net.WebUtility.HtmlDecode(node.InnerText).Trim();

    /// <summary>Resolves an image src to a local file path, handling file:// URIs and plain paths.</summary>
    private static string TryResolveLocalPath(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // Handle file:// URI
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // A file URI returns its local path without any existence check. Only plain paths are
            // checked with File.Exists, and anything else returns null.
            if (uri.IsFile)
                return uri.LocalPath;
        }

        // Try treating it as a plain local path
        if (File.Exists(url))
            return url;

        return null;
    }

    private void OnCodeEditorTextChanged(object sender, EventArgs e)
    {
        // Returns early for text that PushVmTextIntoEditor is writing, so VM text is not echoed
        // back into EditorContent.
        if (_suppressEditorTextChanged || _codeEditor == null || Vm == null)
        {
            return;
        }

        // Held only while EditorContent is assigned, so that change can be told apart from
        // VM-originated text. The finally block clears it if the setter throws.
        _suppressVmEditorContentSync = true;
        try
        {
            Vm.EditorContent = _codeEditor.Document.Text;
        }
        finally
        {
            _suppressVmEditorContentSync = false;
        }
    }

    /// <summary>VM → editor push without the round-trip; the guard flag keeps
    /// the editor's TextChanged handler from echoing the text back.</summary>
    private void PushVmTextIntoEditor(string text)
    {
        if (_codeEditor == null)
        {
            return;
        }
        // Ordinal equality returns early so an unchanged text never replaces the whole document or
        // raises a TextChanged event.
        if (string.Equals(_codeEditor.Document.Text, text, StringComparison.Ordinal))
        {
            return;
        }
        // Raised so OnCodeEditorTextChanged returns early for this programmatic write. The finally
        // block clears it even if the setter throws, so later user edits still reach the VM.
        _suppressEditorTextChanged = true;
        try
        {
            _codeEditor.Document.Text = text;
        }
        finally
        {
            _suppressEditorTextChanged = false;
        }
    }

    /// <summary>Handle text changes from the Markdown source editor.</summary>
    private void OnMarkdownSourceTextChanged(object sender, EventArgs e)
    {
        // Returns early for text that PushVmTextIntoMarkdownSource is writing.
        if (_suppressMarkdownSourceTextChanged || _markdownSourceEditor == null || Vm == null)
        {
            return;
        }

        _suppressVmEditorContentSync = true;
        try
        {
            // Feed user edits back to the VM document model
            Vm.EditorContent = _markdownSourceEditor.Document.Text;
        }
        finally
        {
            _suppressVmEditorContentSync = false;
        }
    }

    /// <summary>Push VM content into the Markdown source editor.</summary>
    private void PushVmTextIntoMarkdownSource(string text)
    {
        if (_markdownSourceEditor == null)
        {
            return;
        }
        if (string.Equals(_markdownSourceEditor.Document.Text, text, StringComparison.Ordinal))
        {
            return;
        }
        // Same guard as the code editor: OnMarkdownSourceTextChanged skips this write. The finally
        // block restores it on failure.
        _suppressMarkdownSourceTextChanged = true;
        try
        {
            _markdownSourceEditor.Document.Text = text;
        }
        finally
        {
            _suppressMarkdownSourceTextChanged = false;
        }
    }

    /// <summary>Lazily set up the TextMate installation on first use.</summary>
    private void EnsureTextMateInstalled()
    {
        // Idempotent: after the first successful run _tmInstallation is non-null. This keeps the
        // theme subscription from being added twice.
        if (_codeEditor == null || _tmInstallation != null)
        {
            return;
        }

        if (Application.Current is App app && app.Services != null)
        {
            _themeService = app.Services.GetService<AvaloniaThemeService>();
        }

        // Pick a TextMate theme matching the current Avalonia theme: Dark+ and
        // Light+ match VS Code's defaults.
        ThemeName initialTheme = _themeService?.IsDark == true ? ThemeName.DarkPlus : ThemeName.LightPlus;
        _tmOptions = new RegistryOptions(initialTheme);
        _tmInstallation = _codeEditor.InstallTextMate(_tmOptions);

        if (_themeService != null)
        {
            _themeService.PropertyChanged += OnThemeServicePropertyChanged;
        }
    }

    private void OnThemeServicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AvaloniaThemeService.IsDark))
        {
            return;
        }
        // A theme change that arrives before installation is ignored; the initial theme is picked
        // at install time.
        if (_tmInstallation == null || _tmOptions == null || _themeService == null)
        {
            return;
        }
        var name = _themeService.IsDark ? ThemeName.DarkPlus : ThemeName.LightPlus;
        // Reloads the theme from the same RegistryOptions, so the active grammar stays set and
        // only the colours change.
        _tmInstallation.SetTheme(_tmOptions.LoadTheme(name));
    }

    /// <summary>Picks a TextMate grammar based on the current file's
    /// extension. Unknown extensions leave the editor with no grammar (plain
    /// text, identical to pre-16b behavior).</summary>
    private void ApplyHighlightingFor(string fileName)
    {
        if (_codeEditor == null || _tmInstallation == null || _tmOptions == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(fileName))
        {
            _tmInstallation.SetGrammar(null);
            return;
        }

        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext))
        {
            _tmInstallation.SetGrammar(null);
            return;
        }

        // Markdown has the dedicated WysiwygEditor preview path;
        // routing it through the code editor would bypass that.
        if (string.Equals(ext, ".md", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ext, ".markdown", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ext, ".mkd", StringComparison.OrdinalIgnoreCase))
        {
            _tmInstallation.SetGrammar(null);
            return;
        }

        // TextMate's scope registry uses extensions verbatim; most common ones
        // (.cs, .json, .xml, .csproj etc.) map cleanly. JSON Lines and
        // similar bespoke extensions fall back to the JSON grammar.
        var tmExtension = ext.Equals(".jsonl", StringComparison.OrdinalIgnoreCase) ||
                          ext.Equals(".ndjson", StringComparison.OrdinalIgnoreCase)
            ? ".json"
            : ext;

        var scope = _tmOptions.GetScopeByExtension(tmExtension);
        _tmInstallation.SetGrammar(scope);
    }

    /// <summary>
    /// Dynamically configures the Grid columns (preview splitter, preview column, outline splitter, outline column)
    /// according to which panes are visible.
    /// </summary>
    private void UpdateEditorLayout(ProjectsViewModel vm)
    {
        var grid = this.FindControl<Grid>("EditorMainGrid");
        if (grid == null) return;

        var cols = grid.ColumnDefinitions;
        // Requires at least seven columns. Indices 3 to 6 are preview splitter, preview, outline
        // splitter and outline; columns 0 to 2 are never touched.
        if (cols.Count < 7) return;

        if (!vm.IsPreviewVisible && !vm.IsOutlineVisible)
        {
            // Editor only: splitters, preview and outline collapsed to zero width
            cols[3].Width = new GridLength(0);
            cols[4].Width = new GridLength(0);
            cols[5].Width = new GridLength(0);
            cols[6].Width = new GridLength(0);
        }
        else if (vm.IsPreviewVisible && !vm.IsOutlineVisible)
        {
            // Editor + Preview: preview splitter auto, preview takes 1*, outline collapsed
            cols[3].Width = GridLength.Auto;
            cols[4].Width = new GridLength(1, GridUnitType.Star);
            cols[5].Width = new GridLength(0);
            cols[6].Width = new GridLength(0);
        }
        else if (!vm.IsPreviewVisible && vm.IsOutlineVisible)
        {
            // Editor + Outline: preview collapsed, outline splitter auto, outline fixed at 200px
            cols[3].Width = new GridLength(0);
            cols[4].Width = new GridLength(0);
            cols[5].Width = GridLength.Auto;
            cols[6].Width = new GridLength(200);
        }
        else
        {
            // Both: splitters auto, preview takes 1*, outline fixed at 200px
            cols[3].Width = GridLength.Auto;
            cols[4].Width = new GridLength(1, GridUnitType.Star);
            cols[5].Width = GridLength.Auto;
            cols[6].Width = new GridLength(200);
        }
    }

    /// <summary>
    /// Compile the list of available file names from the active project and sync it to the WYSIWYG autocompletion list.
    /// </summary>
    private void SyncFileNamesToEditor(ProjectsViewModel vm)
    {
        if (_wysiwygEditor == null || vm.CurrentProject == null)
        {
            return;
        }

        try
        {
            // The exclusions are substring matches on the full path, so any path containing ".git"
            // or "node_modules" anywhere is skipped. Names are stripped of extension, so notes
            // with the same name in different folders appear more than once.
            var mdFiles = Directory.EnumerateFiles(vm.CurrentProject.Path, "*.md", SearchOption.AllDirectories)
                .Where(f => !f.Contains(".git") && !f.Contains("node_modules"))
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Select(f => f)
                .OrderBy(f => f)
                .ToList();

            _wysiwygEditor.AvailableFileNames = mdFiles;
            // A null tag list becomes an empty list, so the editor never receives null.
            _wysiwygEditor.AvailableTags = vm.AllTags?.ToList() ?? new List<string>();
        }
        catch
        {
            // Fail silently, filesystem read sandbox or others
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Meta is accepted as well as Control, so Cmd works on macOS.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        // Delete on a selected file (outside a text input) goes through
        // the delete command.
        if (e.Key == Key.Delete)
        {
            // Skipped when focus is in a TextBox, so Delete there still edits text.
            if (Vm?.SelectedFile != null && Vm.IsProjectOpen && e.Source is not TextBox)
            {
                Vm.DeleteSelectedCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        // Escape only dismisses overlays.
        if (e.Key == Key.Escape)
        {
            // ESC dismisses the top-most overlay first; the bottom-
            // most (find / replace) closes last. Repeated Escape unwinds in
            // stacking order, matching the user's mental model.
            if (Vm?.IsShortcutsOverlayOpen == true)
            {
                // Only one overlay closes per Escape press. With none open, Escape falls through
                // and the !ctrl check returns unhandled.
                Vm.IsShortcutsOverlayOpen = false;
                e.Handled = true;
                return;
            }
            if (Vm?.IsCommandPaletteOpen == true)
            {
                Vm.IsCommandPaletteOpen = false;
                e.Handled = true;
                return;
            }
            if (Vm?.IsQuickSwitcherOpen == true)
            {
                Vm.IsQuickSwitcherOpen = false;
                e.Handled = true;
                return;
            }
            if (Vm?.IsFindReplaceVisible == true)
            {
                Vm.CloseFindReplaceCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }

        if (!ctrl)
        {
            return;
        }

        // Ctrl+Shift+F toggles Focus Mode.
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            Vm?.ToggleFocusModeCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Mac (Cmd) + PC (Ctrl) hotkeys.
        switch (e.Key)
        {
            // Ctrl+Z undoes the last file change via
            // UndoLastActionCommand when there is something to undo.
            case Key.Z when Vm?.CanUndo == true:
                Vm.UndoLastActionCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.S:
                Vm?.SaveFileCommand.Execute(null);
                e.Handled = true;
                break;
            // Ctrl+O (quick switcher), Ctrl+P (command palette),
            // Ctrl+H (find / replace inside the active doc).
            case Key.O:
                Vm?.ToggleQuickSwitcherCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.P:
                Vm?.ToggleCommandPaletteCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.H:
                if (Vm != null)
                {
                    Vm.IsFindReplaceVisible = !Vm.IsFindReplaceVisible;
                }
                // Marked handled even when Vm is null, so Ctrl+H never reaches the editor.
                e.Handled = true;
                break;
            // Ctrl+A: SelectAll in the WYSIWYG editor.
            case Key.A:
                _wysiwygEditor?.SelectAll();
                e.Handled = true;
                break;
            // Ctrl+B: wrap selection with **...**.
            case Key.B:
                _wysiwygEditor?.WrapSelection("**", "**");
                e.Handled = true;
                break;
            // Ctrl+I: wrap selection with *...*.
            case Key.I:
                _wysiwygEditor?.WrapSelection("*", "*");
                e.Handled = true;
                break;
            // Ctrl+U: wrap with ~~...~~ (Obsidian / GitHub convention).
            case Key.U:
                _wysiwygEditor?.WrapSelection("~~", "~~");
                e.Handled = true;
                break;
            // Ctrl+E: toggle preview pane.
            case Key.E:
                Vm?.TogglePreviewCommand.Execute(null);
                e.Handled = true;
                break;
            // Ctrl+J: toggle source / formatted mode.
            case Key.J:
                Vm?.ToggleSourceModeCommand.Execute(null);
                e.Handled = true;
                break;
            // Ctrl+D: open today's daily note.
            case Key.D:
                Vm?.OpenDailyNoteCommand.Execute(null);
                e.Handled = true;
                break;
            // Ctrl+N (new note), Ctrl+/ (shortcuts).
            case Key.N:
                Vm?.CreateNewFileCommand.Execute(null);
                e.Handled = true;
                break;
            // OemQuestion is the "/" key, so Ctrl+/ toggles the overlay.
            case Key.OemQuestion:
                Vm?.ToggleShortcutsOverlayCommand.Execute(null);
                e.Handled = true;
                break;
            // Ctrl+K: wrap selection as a link.
            case Key.K:
                // Example: selecting "site" yields "[site](url)", with "url" left as literal text
                // to replace.
                _wysiwygEditor?.WrapSelection("[", "](url)");
                e.Handled = true;
                break;
        }
    }

    // ──────────────────────────────────────────
    // Image paste & drag-drop into editor
    // ──────────────────────────────────────────

    private void OnEditorDragOver(object sender, DragEventArgs e)
    {
        // Advertises Copy only for file drags; other payloads are refused.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnEditorDrop(object sender, DragEventArgs e)
    {
        if (Vm == null) return;

        var files = e.DataTransfer.TryGetFiles();
        if (files == null) return;

        var imageExtensions = new[] { ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".bmp" };
        foreach (var item in files)
        {
            // file:// URIs parse with the host as the filename start; LocalPath
            // gives the bare disk path. Image extension check is case-insensitive.
            var srcPath = item.Path?.LocalPath;
            if (srcPath == null) continue;
            var ext = Path.GetExtension(srcPath).ToLowerInvariant();
            // The extension is lower-cased first, so "Cat.PNG" passes as ".png". Non-image files
            // in the same drop are skipped.
            if (!imageExtensions.Contains(ext)) continue;

            var noteDir = Vm.CurrentFileDirectory;
            if (string.IsNullOrEmpty(noteDir)) continue;

            var destPath = Path.Combine(noteDir, Path.GetFileName(srcPath));
            // An existing file with the same name is never overwritten. The link then points at
            // that existing file.
            if (File.Exists(destPath) == false && srcPath != destPath)
            {
                try
                {
                    File.Copy(srcPath, destPath);
                }
                catch { /* image copy failed; the link is still inserted */ }
            }
            var altText = Path.GetFileNameWithoutExtension(Path.GetFileName(srcPath));
            // Example: dropping "/tmp/Cat.PNG" appends "\n![Cat](<Cat.PNG>)\n" to the end of the
            // content. The link uses the bare file name relative to the note's directory.
            var markdown = $"\n![{altText}](<{Path.GetFileName(srcPath)}>)\n";
            Vm.EditorContent += markdown;
        }
    }

    // ──────────────────────────────────────────
    // Live frontmatter sync on LostFocus
    // ──────────────────────────────────────────

    private void FrontmatterValue_LostFocus(object sender, RoutedEventArgs e)
    {
        if (Vm == null || !Vm.HasFrontmatter) return;

        var props = Vm.FrontmatterProperties.ToList();
        var parser = new FrontmatterService();
        // Only the body of the current text is kept. The frontmatter block is rebuilt entirely
        // from the property list, so text edits inside it are replaced. Null content parses as an
        // empty string.
        var (_, body) = parser.Parse(Vm.EditorContent ?? "");
        Vm.EditorContent = parser.BuildMarkdown(props, body);
    }

    // The modal-style panels in ProjectsPage.Workspace.axaml were declared with
    // `IsVisible="{Binding Is…}"` but the scrims / panels had no dismiss
    // handlers, so clicking the dark area around a panel left it stuck open with
    // no way to close it. Each scrim is now a tap target (empty area inside a
    // panel stays hit-through because the panel Border itself doesn't have an
    // input handler) and bubbles via the parent Grid's scrim Border.
    private void TemplatePicker_Backdrop(object sender, PointerPressedEventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsTemplatePickerOpen = false;
        }
    }

    private void WorkspaceTypePicker_Backdrop(object sender, PointerPressedEventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsWorkspaceTypePickerOpen = false;
        }
    }

    private void TrashPanel_Backdrop(object sender, PointerPressedEventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsTrashPanelOpen = false;
        }
    }

    private void GitPanel_Backdrop(object sender, PointerPressedEventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsGitPanelOpen = false;
        }
    }

    /// <summary>ShortcutsOverlayBackdrop scrim → close overlay
    /// on click outside the shortcuts panel. The panel itself stops
    /// propagation by being a normal Border, not a Grid, so a click on the
    /// panel won't trigger this handler.</summary>
    private void ShortcutsOverlayBackdrop_Click(object sender, PointerPressedEventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsShortcutsOverlayOpen = false;
        }
    }

    /// <summary>Command palette + quick switcher backdrop
    /// click-outside dismiss.</summary>
    private void CommandPaletteBackdrop_Click(object sender, PointerPressedEventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsCommandPaletteOpen = false;
        }
    }

    private void QuickSwitcherBackdrop_Click(object sender, PointerPressedEventArgs e)
    {
        if (Vm != null)
        {
            Vm.IsQuickSwitcherOpen = false;
        }
    }

    /// <summary>Clipboard image paste (Ctrl+V). On Ctrl+V, checks for
    /// image data on clipboard. If present and a file directory is known, saves it
    /// next to the note and appends markdown image syntax.</summary>
    private async void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl/Cmd+V is handled here. Every other key returns without touching e.Handled.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        if (!ctrl || e.Key != Key.V)
        {
            return;
        }
        if (Vm == null || string.IsNullOrEmpty(Vm.CurrentFileDirectory))
        {
            return;
        }

        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null)
            {
                return;
            }

            // Check MIME types via GetDataFormatsAsync()
            var png = DataFormat.CreateBytesPlatformFormat("image/png");
            var formats = await clipboard.GetDataFormatsAsync();
            // Only PNG clipboard data is used. Otherwise the method returns and the editor's own
            // paste goes ahead.
            if (formats == null || !formats.Contains(png))
            {
                return;
            }

            // Get PNG bytes
            var data = await clipboard.TryGetValueAsync(png);
            if (data != null)
            {
                // Local time to the second forms both the file name and the alt text.
                var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var fileName = $"paste-{timestamp}.png";
                var filePath = Path.Combine(Vm.CurrentFileDirectory, fileName);
                await File.WriteAllBytesAsync(filePath, data);

                // Insert markdown image syntax
                var imageMd = $"\n![{timestamp}]({fileName})\n";
                Vm.EditorContent += imageMd;
                Vm.StatusText = $"Image inserted: {fileName}";
                e.Handled = true;
            }
        }
        catch (Exception ex)
        {
            // The method is async void, so every failure must be caught here. Uncaught, it would
            // reach the dispatcher.
            Serilog.Log.Warning(ex, "Clipboard paste failed");
        }
    }

    // Wires a Button by name to an action.
    private void WireBtn(string name, Action action)
    {
        var btn = this.FindControl<Button>(name);
        if (btn != null)
        {
            // Each call adds another handler. A missing button is ignored without error.
            btn.Click += (_, _) => action();
        }
    }

    /// <summary>ViewModel cast helper.</summary>
    private ProjectsViewModel Vm => DataContext as ProjectsViewModel;


    // Sign the currently open PDF from the small toolbar action.
    private void SealActivePdf_Timestamp_Click(object sender, RoutedEventArgs e)
    {
        DispatchActivePdfSeal("timestamp");
    }

    private void SealActivePdf_QesOnDemand_Click(object sender, RoutedEventArgs e)
    {
        DispatchActivePdfSeal("qes_on_demand");
    }

    private void SealActivePdf_QesMab_Click(object sender, RoutedEventArgs e)
    {
        DispatchActivePdfSeal("qes_mab");
    }

    private void DispatchActivePdfSeal(string mode)
    {
        var vm = Vm;
        // Only a PDF with a known path is dispatched.
        if (vm == null || !vm.IsCurrentFilePdf) return;
        var path = vm.CurrentFilePath;
        if (string.IsNullOrEmpty(path)) return;
        // Does nothing unless the visual root is a MainWindow.
        var win = (TopLevel.GetTopLevel(this) as MainWindow);
        win?.RequestSealForActivePdf(path, mode);
    }

    private string ResolveCitationPath(string path)
    {
        // A path that exists as given, whether absolute or relative to the working directory,
        // wins. Otherwise the project root is tried.
        if (System.IO.File.Exists(path)) return path;
        var root = Vm?.CurrentProject?.Path;
        if (!string.IsNullOrEmpty(root))
        {
            var candidate = System.IO.Path.Combine(root, path);
            if (System.IO.File.Exists(candidate)) return candidate;
        }
        // Falls back to the input unchanged rather than null, so callers always get a string back.
        return path;
    }
}
