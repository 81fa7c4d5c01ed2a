using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    public ProjectsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds one bookmark row: a ghost button with a bookmark icon and the
    /// bookmark text. The item itself is the command parameter of the
    /// page's OpenBookmarkCommand.
    /// </summary>
    internal static Control BuildBookmarkButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 3),
            Margin = new Thickness(0),
        };
        button.Classes.Add("SyneniaGhost");
        // FindAncestor UserControl resolves the page, so the command comes from the page's view
        // model rather than from the bookmark item that is this button's own DataContext.
        button[!Button.CommandProperty] = new Binding("DataContext.OpenBookmarkCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };
        // An empty Binding passes the bookmark item itself as the parameter. The label below uses
        // the same binding as its text.
        button[!Button.CommandParameterProperty] = new Binding();

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };

        var icon = new MaterialIcon
        {
            Kind = MaterialIconKind.Bookmark,
            Width = 12,
            Height = 12,
        };
        // DynamicResource keeps the icon in step when the AccentBlue resource is replaced at
        // runtime, for example on a theme change.
        icon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBlue");
        row.Children.Add(icon);

        var label = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label[!TextBlock.TextProperty] = new Binding();
        label[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary");
        row.Children.Add(label);

        button.Content = row;
        return button;
    }

    private void OnPageKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ProjectsViewModel vm) return;
        // / or ? → show help dialog (list or calendar based on current view).
        var key = e.Key;
        // Any press of the OemQuestion key toggles help, with or without Shift, because the final
        // test also accepts the raw key. Holding Shift only makes text null.
        var text = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? null :
            key == Key.OemQuestion ? "/" : null;
        if (text == "/" || key == Key.OemQuestion)
        {
            vm.ToggleHelpCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Raised by the gear button.
    /// </summary>
    public event EventHandler<EventArgs>? SettingsRequested;

    private void OnEditNoteClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ProjectsViewModel vm && vm.ActiveProject is { } p)
            vm.BeginEdit(p);
        e.Handled = true;
    }

    private async void OnAttachFilesClick(object? sender, RoutedEventArgs e)
    {
        // Without a view model or a top level the click is left unhandled, so it keeps routing
        // upward.
        if (DataContext is not ProjectsViewModel vm || TopLevel.GetTopLevel(this) is not { } top) return;
        // Open a single Attachments\ folder per dataset alongside the synenia
        // folder. Every project writes into the same directory, so attached
        // files are shared storage and the Browse Attachments\ button can
        // open the same folder without caring which dataset is active.
        IStorageFolder? start = null;
        // When the dataset path is empty, start stays null and the picker opens at its own default
        // location.
        var dsPath = vm.GetActiveDatasetPath();
        if (!string.IsNullOrWhiteSpace(dsPath))
        {
            var syneniaDir = System.IO.Path.GetDirectoryName(dsPath);
            if (!string.IsNullOrWhiteSpace(syneniaDir))
            {
                var attDir = System.IO.Path.Combine(syneniaDir, "Attachments");
                // The folder is created first so that resolving it as a storage folder on the next
                // line can succeed on the first attach.
                await StorageFolderHelper.EnsureDirectoryAsync(attDir);
                start = await top.StorageProvider.TryGetFolderFromPathAsync(attDir);
            }
        }
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach files",
            AllowMultiple = true,
            SuggestedStartLocation = start,
        });
        // A cancelled picker yields no files, so the view model can receive an empty list. Files
        // without a local path are dropped.
        var paths = new List<string>();
        foreach (var f in files)
        {
            // Local path first; skip if this is a remote URI.
            if (f.TryGetLocalPath() is { } lp) paths.Add(lp);
        }
        await vm.AddAttachmentsAsync(paths);
        e.Handled = true;
    }

    private void OnRemoveAttachmentClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProjectsViewModel vm) return;
        // Tag carries the stored attachment name bound from the list item, not a full path.
        if (sender is Button b && b.Tag is string stored)
        {
            // Fire and forget — the file delete is best-effort.
            _ = vm.RemoveAttachmentAsync(stored);
        }
        e.Handled = true;
    }

    private async void OnOpenAttachmentClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ProjectsViewModel vm) return;
        if (sender is not Button b || b.Tag is not string stored) return;
        // A null result means the stored name no longer resolves to a file on disk.
        var full = vm.GetAttachmentFullPath(stored);
        if (full is null)
        {
            // The file is missing on disk: log it and stop.
            System.Diagnostics.Trace.WriteLine($"[synenia:project] OpenAttachment({stored}) — file does not exist on disk.");
            e.Handled = true;
            return;
        }
        // Hand the absolute path to AttachmentOpener which picks the right
        // strategy per platform: explorer /select on Windows, `open -R` on
        // macOS, and xdg-open of the parent directory on Linux. The reveal-
        // in-folder UX is intentionally unified across all three OSes.
        await AttachmentOpener.RevealInFilesAppAsync(full);
        e.Handled = true;
    }

    private void OnPageDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Quick-start editing: double-click anywhere on the expanded reading
        // card opens the inline editor, *unless* the user's double-click
        // landed on an interactive footer control (times toggle, edit/save
        // hyperlinks, attach-files) which have their own handlers. We check
        // the source chain rather than the parent panel because Avalonia
        // routes pointer Tapped events through the parent chain regardless
        // of where within the panel the click originated.
        if (e.Source is Control activeControl && ControlChainHasAncestorTagged(activeControl, "NoEditTap"))
        {
            return;
        }
        // Editing starts only when nothing is already being edited and the selected project is the
        // one whose date is expanded. A double-click anywhere else does nothing and stays
        // unhandled.
        if (DataContext is ProjectsViewModel vm &&
            vm.SelectedProject is { } p &&
            vm.ActiveProject is not { } &&  // not already editing
            vm.ExpandedDate is { } expanded &&
            p.Date == expanded)
        {
            vm.BeginEdit(p);
            e.Handled = true;
        }
    }

    private async void OnCopyNoteClick(object? sender, RoutedEventArgs e)
    {
        // The copy works on ActiveProject, not SelectedProject. With no active project, nothing is
        // copied and the event is left unhandled.
        if (DataContext is not ProjectsViewModel vm || vm.ActiveProject is null || TopLevel.GetTopLevel(this) is not { } top) return;
        var draft = vm.ActiveProject;
        var cb = top.Clipboard;
        // Clipboard can be null on platforms or top levels without clipboard support.
        if (cb is null) return;
        // Avalonia's IClipboard.SetTextAsync takes a const char* under the hood
        // and throws ArgumentNullException if the string is empty. Notes are
        // allowed to be empty, so guard against this edge case here.
        if (!string.IsNullOrEmpty(draft.NoteRaw))
        {
            // Apply the per-row time toggles to the clipboard payload only —
            // do NOT mutate draft.NoteRaw, which would silently rewrite the
            // stored markdown on the next save. The xkit spec's "Copy Note"
            // behaviour matches this preview-only treatment.
            var clipboardText = NoteFormat.FormatTimesForClipboard(
                draft.NoteRaw,
                vm.HideWorkTimes,
                vm.HidePomTimes);
            await cb.SetTextAsync(clipboardText);
        }
        e.Handled = true;
    }
}
