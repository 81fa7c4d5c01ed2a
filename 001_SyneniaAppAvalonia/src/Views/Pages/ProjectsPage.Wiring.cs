using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services.Llm;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    /// <summary>Connects the layout's named controls to the page fields, templates and handlers (once per page).</summary>
    private void WireLayout()
    {
        // Setting the flag before any wiring means a second call returns at once; without it every
        // handler below would be attached again and each event would run twice.
        if (_oneTimeWiringDone) return;
        _oneTimeWiringDone = true;
        _wysiwygEditor = WysiwygEditorView;
        _codeEditor = CodeEditor;
        _markdownSourceEditor = MarkdownSourceEditor;
        _graphView = GraphView;
        _canvasView = CanvasView;
        _xmlRenderHost = XmlRenderHost;

        // One provider serves all row builders below: it hands them the page as root object and
        // resolves the type prefixes their bindings use.
        var services = new PageServices(this);
        // The recent-project and file-tree rows get no service provider (null), unlike the rows
        // that follow.
        RecentProjectsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildRecentProjectRow(null!));
        // The second lambda gives each node's children, which is what makes the tree nest.
        FileTreeView.ItemTemplate = new FuncTreeDataTemplate<FileTreeItem>((_, _) => (Control)ProjectsPageBuilder.BuildFileTreeItem(null!), item => item.Children);
        SearchResultsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildSearchResultButton(services));
        TagList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildFilterTagButton(services));
        // The row's own DataContext is the Bookmark, so the command is bound through the enclosing
        // UserControl's DataContext; the path-less binding passes the bookmark itself as
        // parameter.
        BookmarkList.ItemTemplate = new FuncDataTemplate<Bookmark>((_, _) => new Button
        {
            Classes = { "SyneniaGhost" },
            [!Button.CommandProperty] = new Binding("DataContext.OpenBookmarkCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) } },
            [!Button.CommandParameterProperty] = new Binding(),
            [!ContentProperty] = new Binding(nameof(Bookmark.RelativePath)),
        });
        XmlTreeView.ItemTemplate = new FuncTreeDataTemplate<XmlNodeItem>((_, _) => (Control)ProjectsPageBuilder.BuildXmlNodeItem(services), node => node.Children);
        OutlineList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildOutlineItemButton(services));
        BacklinkList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildBacklinkAccentButton(services));
        GitStagedList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildStagedFileRow(services));
        TrashList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildTrashItemRow(services));
        RevisionList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildRevisionRow(services));
        QuickSwitcherList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildSelectCommandItem(services));
        CommandPaletteList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildExecuteCommandItem(services));
        WorkspaceTypeList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildWorkspaceTypeButton(services));
        ExcelSheetTabs.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildNameLabel(services));
        ExcelSheetTabs.ContentTemplate = new FuncDataTemplate<object>((_, _) => (Control)ProjectsPageBuilder.BuildExcelSheetGrid(services));
        // GetService returns null when the view model is not registered, and the chain gives null
        // when the app or its provider is missing.
        SealActivePdfPanel.DataContext = (Application.Current as App)?.Services?.GetService<SwissTrustLayerSettingsViewModel>();

        _codeEditor.TextChanged += OnCodeEditorTextChanged;
        _markdownSourceEditor.TextChanged += OnMarkdownSourceTextChanged;
        EnsureTextMateInstalled();
        foreach (Control editor in new Control[] { _codeEditor, _markdownSourceEditor, _wysiwygEditor })
        {
            editor.AddHandler(DragDrop.DragOverEvent, OnEditorDragOver);
            editor.AddHandler(DragDrop.DropEvent, OnEditorDrop);
            // Tunnel routing gives OnEditorKeyDown each key before the editor handles it, so page
            // shortcuts still fire inside the editors.
            editor.AddHandler(KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
        }
        // Null when the app or its service provider is missing, or the service is not registered.
        _wysiwygEditor.AiActions = (Application.Current as App)?.Services?.GetService<AiEditorActionsService>();
        _wysiwygEditor.WikiLinkClicked += OnNavigateToLinkFromSource;
        _wysiwygEditor.LinkClicked += OnOpenUrlFromSource;
        _wysiwygEditor.SourceFileClicked += OnOpenFileByPath;
        // Preview links: web addresses open outside, any other link names a note of the project.
        ((Markdown.Avalonia.Markdown)MarkdownPreview.Engine).HyperlinkCommand = new RelayCommand<string>(url =>
        {
            // Relative links and file: URIs become note names: unescaped, then stripped of folder
            // and extension, so "notes/My%20Note.md" opens "My Note". A null url yields an empty
            // name.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !uri.IsFile) OnOpenUrlFromPreview(url!);
            else OnNavigateToLinkFromPreview(Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(url ?? "")));
        });
        _canvasView.CardLinkActivated += OnCanvasCardLinkActivated;
        _graphView.NodeClicked += OnGraphNodeClicked;
        KeyDown += OnKeyDown;
        // Both handlers run on every DataContext change, in the order they are added.
        DataContextChanged += OnViewModelAttached;
        DataContextChanged += OnViewModelAttachedForTools;
        WireBtn("OpenProjectButton", OpenProjectFolder);
        WireBtn("OpenProjectToolbarButton", OpenProjectFolder);
        WireBtn("SaveCanvasButton", SaveCanvas);
        WireBtn("BookSettingsButton", EditBookSettings);
    }

    private void OnViewModelAttachedForTools(object? sender, EventArgs e)
    {
        // Runs on every DataContext change and attaches nothing while Vm is null.
        if (Vm is not { } vm) return;
        vm.ScrollToLineRequested += ScrollEditorsToLine;
        vm.PropertyChanged += (_, args) =>
        {
            // Posted, so the box is focused once its overlay has become visible.
            if (args.PropertyName == nameof(ProjectsViewModel.IsQuickSwitcherOpen) && vm.IsQuickSwitcherOpen) Dispatcher.UIThread.Post(() => QuickSwitcherBox.Focus());
            if (args.PropertyName == nameof(ProjectsViewModel.IsCommandPaletteOpen) && vm.IsCommandPaletteOpen) Dispatcher.UIThread.Post(() => CommandPaletteBox.Focus());
        };
    }

    /// <summary>Scrolls the text editors to an outline heading's line, and the WYSIWYG editor to that heading.</summary>
    private void ScrollEditorsToLine(int line)
    {
        foreach (var editor in new[] { _codeEditor, _markdownSourceEditor })
        {
            // Skips an editor that is not wired yet and lines beyond its document.
            if (editor == null || line > editor.Document.LineCount) continue;
            editor.TextArea.Caret.Line = line;
            editor.ScrollTo(line, 0);
        }
        // The heading index is the position in the outline; FindIndex gives -1 when no outline
        // item starts at that line.
        if (Vm != null) _wysiwygEditor?.ScrollToHeading(Vm.OutlineItems.ToList().FindIndex(o => o.Line == line));
    }

    private async void EditBookSettings()
    {
        if (Vm is not { IsBookProject: true } vm) return;
        // A null result leaves the stored config untouched.
        if (await EditBookSettingsAsync(vm.LoadBookConfig()) is { } config) vm.SaveBookConfig(config);
    }

    /// <summary>What the row builders ask their service provider for: the page as XAML root object, the "vm:" prefix of their bindings
    /// and the Avalonia controls they name without a prefix ($parent[UserControl]).</summary>
    private sealed class PageServices(ProjectsPage page) : IServiceProvider, IRootObjectProvider, IXamlTypeResolver
    {
        public object RootObject => page;
        public object IntermediateRootObject => page;
        /// <summary>
        /// Answers with itself for any interface it implements (root object, type resolver,
        /// provider) and null for anything else.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
        /// <summary>
        /// Every "vm:" name maps to ProjectsViewModel whatever follows the prefix; other names are
        /// looked up in Avalonia.Controls, so "UserControl" gives Avalonia.Controls.UserControl.
        /// </summary>
        public Type Resolve(string qualifiedTypeName) => qualifiedTypeName.StartsWith("vm:") ? typeof(ProjectsViewModel)
            : typeof(Control).Assembly.GetType("Avalonia.Controls." + qualifiedTypeName)!;
    }

    private async void OpenProjectFolder()
    {
        var storage = TopLevel.GetTopLevel(this)?.StorageProvider;
        // Without a TopLevel there is no storage provider; without a view model there is nothing
        // to open the project in.
        if (storage == null || Vm == null) return;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = this.FindResource("Projects_SelectFolder") as string,
            AllowMultiple = false,
        });
        // A cancelled picker returns an empty list, and a folder with no local path gives null;
        // neither opens anything.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            Vm.OpenProject(path);
    }
}
