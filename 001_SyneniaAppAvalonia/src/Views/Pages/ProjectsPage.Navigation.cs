/*
 * Routes link, URL, citation and file-open requests from the source editor, preview and split
 * pane, along with graph node clicks and canvas card activations, into commands on Vm; each call
 * is skipped while Vm is null. It also copies the canvas document into Vm before saving, shows the
 * book settings dialog, and subscribes to property changes once the data context is a
 * ProjectsViewModel. The toolbar methods turn formatting buttons into Markdown edits on
 * _wysiwygEditor and do nothing while it is null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Synenia.App.Avalonia.Views.Controls;
using Synenia.App.Avalonia.Views.Controls.WysiwygEditor;
using Synenia.App.Core.Models;
using Synenia.App.Core.ViewModels;
using System;
using System.Threading.Tasks;

namespace Synenia.App.Avalonia.Views.Pages
{
    /// <summary>
    /// Page code-behind: wires formatting toolbar (WYSIWYG buttons → WysiwygEditorControl),
    /// canvas save and book settings.
    /// </summary>
    public partial class ProjectsPage : UserControl
    {
        private void OnNavigateToLinkFromSource(string target)
        {
            Vm?.NavigateToLinkCommand.Execute(target);
        }

        private void OnOpenUrlFromSource(string url)
        {
            Vm?.OpenLinkCommand.Execute(url);
        }

        /// <summary>
        /// The second argument is ignored, and the path goes through ResolveCitationPath before the
        /// open command gets it, as in the preview variant.
        /// </summary>
        private void OnOpenCitationFromSource(string path, string _)
        {
            Vm?.OpenFileByPathCommand.Execute(ResolveCitationPath(path));
        }

        private void ShowLinkCopiedStatus(string link)
        {
            // Puts the copied link into the status text so the user sees that the copy happened.
            if (Vm != null) Vm.StatusText = $"Kopiert: {link}";
        }

        private void OnNavigateToLinkFromPreview(string target)
        {
            Vm?.NavigateToLinkCommand.Execute(target);
        }

        private void OnOpenUrlFromPreview(string url)
        {
            Vm?.OpenLinkCommand.Execute(url);
        }

        private void OnOpenCitationFromPreview(string path, string _)
        {
            Vm?.OpenFileByPathCommand.Execute(ResolveCitationPath(path));
        }

        private void OnNavigateToLinkFromSplitPane(string target)
        {
            Vm?.NavigateToLinkCommand.Execute(target);
        }

        private void OnOpenUrlFromSplitPane(string url)
        {
            Vm?.OpenLinkCommand.Execute(url);
        }

        private void OnOpenFileByPath(string path)
        {
            Vm?.OpenFileByPathCommand.Execute(path);
        }

        private void OnGraphNodeClicked(GraphNode node)
        {
            Vm?.GraphNodeClickedCommand.Execute(node);
        }

        private void OnCanvasCardLinkActivated(CanvasCard card)
        {
            // Cards without a linked file do nothing; otherwise navigation uses the bare file
            // name, so "notes/Plan.md" becomes the target "Plan".
            if (card.LinkedFilePath != null)
                Vm?.NavigateToLinkCommand.Execute(System.IO.Path.GetFileNameWithoutExtension(card.LinkedFilePath));
        }

        private void SaveCanvas()
        {
            if (Vm != null)
            {
                // The canvas document from _canvasView is assigned first so that the following
                // save call works on the current canvas state.
                Vm.CanvasData = _canvasView.GetCanvasDocument();
                Vm.SaveCanvasAsync();
            }
        }

        private async Task<BookConfig?> EditBookSettingsAsync(BookConfig config)
        {
            var dialog = new Dialogs.BookSettingsDialog();
            dialog.Configure(config);
            // If the page is not hosted in a Window, the dialog is never shown, but the return
            // value still depends on dialog.Saved.
            var topLevel = TopLevel.GetTopLevel(this) as Window;
            if (topLevel != null)
                await dialog.ShowDialog(topLevel);
            // Null tells the caller that nothing was saved, and Result is handed back only when
            // Saved is true.
            return dialog.Saved ? dialog.Result : null;
        }

        private void OnViewModelAttached(object? sender, EventArgs e)
        {
            var vm = DataContext as ProjectsViewModel;
            if (vm != null)
            {
                vm.PropertyChanged += OnVmPropertyChanged;
                // Applying the layout right after subscribing makes it match the current state
                // without waiting for the first property change.
                UpdateEditorLayout(vm);
            }
        }

        // ── WYSIWYG Toolbar Handlers ──────────────────────────────────

        private void WrapBold() => _wysiwygEditor?.WrapSelection("**", "**");
        private void WrapItalic() => _wysiwygEditor?.WrapSelection("*", "*");
        private void WrapStrikethrough() => _wysiwygEditor?.WrapSelection("~~", "~~");
        private void WrapInlineCode() => _wysiwygEditor?.WrapSelection("`", "`");
        /// <summary>
        /// The selection becomes the link label with "(url)" as a placeholder target, so "Docs"
        /// turns into "[Docs](url)".
        /// </summary>
        private void InsertMarkdownLink() => _wysiwygEditor?.WrapSelection("[", "](url)");
        /// <summary>
        /// The number passed is the heading level, from 1 to 3 across these three methods.
        /// </summary>
        private void ConvertToHeading1() => _wysiwygEditor?.ConvertToHeading(1);
        private void ConvertToHeading2() => _wysiwygEditor?.ConvertToHeading(2);
        private void ConvertToHeading3() => _wysiwygEditor?.ConvertToHeading(3);
        private void ConvertToBulletList() => _wysiwygEditor?.ConvertToList(ordered: false);
        private void ConvertToNumberList() => _wysiwygEditor?.ConvertToList(ordered: true);
        /// <summary>
        /// With an empty suffix only the prefix is added, so "task" becomes "- [ ] task".
        /// </summary>
        private void InsertCheckList() => _wysiwygEditor?.WrapSelection("- [ ] ", "");
        private void ConvertToQuote() => _wysiwygEditor?.ConvertToQuote();
        /// <summary>
        /// An empty string is passed as the block's argument, so no language is named.
        /// </summary>
        private void ConvertToCodeBlock() => _wysiwygEditor?.ConvertToCodeBlock("");
        private void InsertHorizontalRule() => _wysiwygEditor?.InsertHorizontalRule();
        private void InsertTable() => _wysiwygEditor?.InsertTable();
        private void InsertNewLine() => _wysiwygEditor?.InsertNewLine();
    }
}
