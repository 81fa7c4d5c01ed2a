using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    /// <summary>Connects the layout's named controls to the page fields, templates and handlers (once per page).</summary>
    private void WireLayout()
    {
        if (_oneTimeWiringDone) return;
        _oneTimeWiringDone = true;
        _wysiwygEditor = WysiwygEditorView;
        _codeEditor = CodeEditor;
        _markdownSourceEditor = MarkdownSourceEditor;
        _graphView = GraphView;
        _canvasView = CanvasView;
        _xmlRenderHost = XmlRenderHost;

        RecentProjectsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.Build(null!));
        FileTreeView.ItemTemplate = new FuncTreeDataTemplate<FileTreeItem>((_, _) => (Control)ProjectsPageBuilder.BuildView2(null!), item => item.Children);

        _codeEditor.TextChanged += OnCodeEditorTextChanged;
        _markdownSourceEditor.TextChanged += OnMarkdownSourceTextChanged;
        EnsureTextMateInstalled();
        _codeEditor.AddHandler(DragDrop.DragOverEvent, OnEditorDragOver);
        _codeEditor.AddHandler(DragDrop.DropEvent, OnEditorDrop);
        _codeEditor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        _wysiwygEditor.WikiLinkClicked += OnNavigateToLinkFromSource;
        _wysiwygEditor.LinkClicked += OnOpenUrlFromSource;
        _wysiwygEditor.SourceFileClicked += OnOpenFileByPath;
        _canvasView.CardLinkActivated += OnCanvasCardLinkActivated;
        KeyDown += OnKeyDown;
        DataContextChanged += OnViewModelAttached;
        WireBtn("OpenProjectButton", OpenProjectFolder);
    }

    private async void OpenProjectFolder()
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (storage == null || Vm == null) return;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = this.FindResource("Projects_SelectFolder") as string,
            AllowMultiple = false,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            Vm.OpenProject(path);
    }
}
