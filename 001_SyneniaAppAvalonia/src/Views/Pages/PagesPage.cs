/*
 * Builds the page editor in code: title, notice, the new-page row and the Save/Delete actions are
 * docked above a three-column grid holding the page list, the Markdown editor and the HTML
 * preview. Almost everything binds to the view model by name. The view holds a typed reference
 * only to subscribe to PreviewPathChanged, to start initialization and to run DeleteCommand after
 * confirmation. The preview is rebuilt from the file at the reported path each time that event
 * fires.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using HtmlAgilityPack;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Dialogs;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models.Pages;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Pages page; its DataContext is the PagesPageViewModel. Page list, slug box and New, the Markdown
/// editor with Save and Delete (asked first), and the preview of the built HTML. No WebView package is served, so the preview
/// uses the HtmlAgilityPack rendering the Projects page uses for HTML/XML files.</summary>
public class PagesPage : UserControl
{
    /// <summary>
    /// Host whose Content ShowPreview replaces: null when there is no file, a rendered panel, or
    /// the text of an error.
    /// </summary>
    private readonly ContentControl _preview = new();
    /// <summary>
    /// The view model the preview handler is attached to, kept so the handler can be detached when
    /// the DataContext changes.
    /// </summary>
    private PagesPageViewModel? _vm;

    public PagesPage()
    {
        var title = new TextBlock { Classes = { "PageTitle" } };
        title.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Pages_Title"));
        var notice = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("Notice") };

        var slug = new TextBox { Width = 260, [!TextBox.TextProperty] = new Binding("NewSlug") { Mode = BindingMode.TwoWay } };
        slug.Bind(TextBox.PlaceholderTextProperty, new DynamicResourceExtension("Pages_NewSlugWatermark"));
        var create = new Button { Classes = { "SyneniaPrimary" }, [!Button.CommandProperty] = new Binding("CreateNewCommand") };
        create.Bind(ContentProperty, new DynamicResourceExtension("Pages_New"));
        var templateLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        templateLabel.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Pages_Template"));
        var templates = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<PageTemplate>((_, _) => new TextBlock { Opacity = 0.7, [!TextBlock.TextProperty] = new Binding("Id") }),
            VerticalAlignment = VerticalAlignment.Center,
            [!ItemsControl.ItemsSourceProperty] = new Binding("Templates"),
        };
        // The whole new-page row, slug box included, is disabled while HasVault is false.
        var newRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            [!IsEnabledProperty] = new Binding("HasVault"),
            Children = { slug, create, templateLabel, templates },
        };

        var save = new Button { Classes = { "SyneniaPrimary" }, [!Button.CommandProperty] = new Binding("SaveCommand") };
        save.Bind(ContentProperty, new DynamicResourceExtension("Pages_Save"));
        // Enabled only while a page is selected.
        var delete = new Button { Classes = { "SyneniaDanger" }, [!IsEnabledProperty] = new Binding("SelectedPage") { Converter = ObjectConverters.IsNotNull } };
        delete.Bind(ContentProperty, new DynamicResourceExtension("Pages_Delete"));
        delete.Click += async (_, _) =>
        {
            var dialog = new ConfirmDialog();
            dialog.Configure(L.GetString("Pages_Delete"), L.GetString("Pages_DeleteConfirm"), L.GetString("Pages_Delete"), isDestructive: true, L.GetString("Common_Cancel"));
            // Delete runs only when there is a view model, the page sits in a Window that can own
            // the dialog, and the dialog returns true. Cancelling, or closing the dialog without a
            // result, yields false and leaves the page untouched.
            if (_vm is not null && TopLevel.GetTopLevel(this) is Window owner && await dialog.ShowDialog<bool>(owner)) await _vm.DeleteCommand.ExecuteAsync(null);
        };
        var builtAt = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7, [!TextBlock.TextProperty] = new Binding("BuiltAtLabel") };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save, delete, builtAt } };

        var list = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<PageDocument>((_, _) => new StackPanel
            {
                Children =
                {
                    new TextBlock { FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = new Binding("Title") },
                    new TextBlock { Opacity = 0.6, FontSize = 11, [!TextBlock.TextProperty] = new Binding("Slug") },
                },
            }),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Pages"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPage") { Mode = BindingMode.TwoWay },
        };
        var editor = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
            [!TextBox.TextProperty] = new Binding("EditorContent") { Mode = BindingMode.TwoWay },
        };
        var preview = new Border { Classes = { "SyneniaCard" }, Child = new ScrollViewer { Content = _preview } };

        // The list column is fixed at 220 pixels; the editor and the preview split the remaining
        // width equally.
        var panes = new Grid { ColumnDefinitions = new ColumnDefinitions("220,*,*"), ColumnSpacing = 12 };
        panes.Children.Add(list);
        Grid.SetColumn(editor, 1);
        panes.Children.Add(editor);
        Grid.SetColumn(preview, 2);
        panes.Children.Add(preview);

        var root = new DockPanel { Margin = new Thickness(30, 20, 30, 20) };
        // Each top control is docked to the top in array order, so they stack downward. The panes
        // grid is added last without a dock, so with DockPanel's default last-child fill it takes
        // all the remaining space.
        foreach (var top in new Control[] { title, notice, newRow, actions })
        {
            top.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
        }
        root.Children.Add(panes);
        Content = root;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching from the previous view model first stops a stale handler from overwriting this
        // preview and stops the old view model from keeping a reference to the page.
        if (_vm is not null) _vm.PreviewPathChanged -= ShowPreview;
        _vm = DataContext as PagesPageViewModel;
        if (_vm is null) return;
        _vm.PreviewPathChanged += ShowPreview;
        // Renders the current path at once, because the subscription only reports later changes.
        ShowPreview(_vm.PreviewPath);
        // VaultOpened only reaches the view model for vaults opened later; the vault open at start, or none, is shown here.
        _ = _vm.InitializeAsync();
    }

    private void ShowPreview(string? path)
    {
        // A null, empty or missing path clears the preview instead of showing an error.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            _preview.Content = null;
            return;
        }
        try
        {
            var doc = new HtmlDocument();
            doc.Load(path);
            var panel = new StackPanel { Spacing = 10, Margin = new Thickness(16) };
            // Rendering starts at the body element when there is one, otherwise at the document
            // root, so a fragment without a body still shows.
            ProjectsPage.RenderHtmlNode(doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode, panel);
            _preview.Content = panel;
        }
        catch (Exception ex)
        {
            // Any load or render failure shows the exception message in the preview instead of
            // propagating out of the event handler.
            _preview.Content = new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap };
        }
    }
}
