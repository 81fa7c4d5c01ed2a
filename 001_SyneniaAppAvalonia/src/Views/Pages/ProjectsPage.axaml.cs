/*
 * Shows a project's documents in several views and keeps those views in step with a
 * ProjectsViewModel. OnVmPropertyChanged receives the view model's change notifications and routes
 * each property to the matching view: graph, canvas, code and markdown editors, layout, syntax
 * highlighting or the XML preview. For the XML preview, EnsureXmlWebView tries once to create a
 * WebView through reflection and navigate it. If that attempt fails, a latch sends every later
 * request to BuildHtmlTextFallback. That method parses the local file with HtmlAgilityPack off the
 * UI thread, then RenderHtmlNode and BuildInlineParagraph turn the HTML into native Avalonia
 * controls.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.TextMate;
using Synenia.App.Avalonia.Services;
using Synenia.App.Core.ViewModels;
using Markdig;
using Markdown.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia.Platform.Storage;
using HtmlAgilityPack;
using TextMateSharp.Grammars;
using Expander = Avalonia.Controls.Expander;
using Button = Avalonia.Controls.Button;
using TabControl = Avalonia.Controls.TabControl;
using TabItem = Avalonia.Controls.TabItem;
using Panel = Avalonia.Controls.Panel;
using CheckBox = Avalonia.Controls.CheckBox;
using ToggleButton = Avalonia.Controls.Primitives.ToggleButton;
using ContextMenu = Avalonia.Controls.ContextMenu;
using MenuItem = Avalonia.Controls.MenuItem;
using Point = Avalonia.Point;
using Key = Avalonia.Input.Key;
using Border = Avalonia.Controls.Border;
using Grid = Avalonia.Controls.Grid;
using ColumnDefinition = Avalonia.Controls.ColumnDefinition;
using Orientation = Avalonia.Layout.Orientation;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Newtonsoft.Json;
using Serilog;
using Avalonia.VisualTree;

namespace Synenia.App.Avalonia.Views.Pages
{
using AvaloniaEdit.Editing;

public partial class ProjectsPage : UserControl
{
    // ── WYSIWYG Editor ───────────────────────────────────────────────────────
    private Synenia.App.Avalonia.Views.Controls.WysiwygEditor.WysiwygEditorControl? _wysiwygEditor;

    // ── Graph View ───────────────────────────────────────────────────────────
    private Synenia.App.Avalonia.Views.Controls.GraphViewControl? _graphView;

    // ── Canvas View ──────────────────────────────────────────────────────────
    private Synenia.App.Avalonia.Views.Controls.CanvasViewControl? _canvasView;

    // ── Code-Editor ──────────────────────────────────────────────────────────
    private TextEditor? _codeEditor;
    /// <summary>
    /// Second editor that receives the same EditorContent text as the code editor whenever the view
    /// model pushes a change.
    /// </summary>
    private TextEditor? _markdownSourceEditor;
    private RegistryOptions? _tmOptions;
    private TextMate.Installation? _tmInstallation;
    private AvaloniaThemeService? _themeService;
    private bool _suppressEditorTextChanged;
    /// <summary>
    /// While true, OnVmPropertyChanged does not copy EditorContent back into either editor, so text
    /// the editor itself just wrote does not loop back in.
    /// </summary>
    private bool _suppressVmEditorContentSync;
    private bool _suppressMarkdownSourceTextChanged;

    // ── Scheduler context ────────────────────────────────────────────────────

    private bool _oneTimeWiringDone;
    private Action? _schedulerJsonHandler;

    // ── Referenced view (XML preview via WebView) ───────────────────────────
    private ContentControl? _xmlRenderHost;
    /// <summary>
    /// Typed as object because the WebView type is only found at runtime by reflection; it stays
    /// null until one creation attempt succeeds.
    /// </summary>
    private object? _xmlWebView;
    /// <summary>
    /// One-way latch: after the first failed creation no further attempt is made, and every XML
    /// request goes to the native fallback instead.
    /// </summary>
    private bool _xmlWebViewFailed;
    /// <summary>
    /// Holds the innermost exception's message from the failed WebView creation.
    /// </summary>
    private string? _xmlWebViewError;
    /// <summary>
    /// Closure built alongside the WebView that writes its Url property, whether that property is a
    /// Uri or a string.
    /// </summary>
    private Action<string>? _setXmlWebViewUrl;

    public ProjectsPage()
    {
        // The XAML is loaded before WireLayout runs.
        InitializeComponent();
        WireLayout();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Senders other than a ProjectsViewModel are ignored; the checks below are independent
        // ifs, so one notification may trigger several of them.
        if (sender is not ProjectsViewModel vm) return;

        // Graph
        if (e.PropertyName == nameof(vm.GraphNodes) && _graphView is not null)
        {
            // Only a GraphNodes notification redraws the graph; GraphEdges and GraphNotice are
            // read at that moment, so a change to edges alone does not refresh the view.
            _graphView.Notice = vm.GraphNotice;
            _graphView.SetGraph(vm.GraphNodes, vm.GraphEdges);
        }

        // Canvas
        if (e.PropertyName == nameof(vm.CanvasData) && _canvasView is not null && vm.CanvasData is not null)
        {
            // A null CanvasData is skipped, leaving the previously shown canvas in place.
            _canvasView.SetCanvas(vm.CanvasData);
        }

        // FileTree changed → sync file names into the editor.
        if (e.PropertyName == nameof(vm.FileTree))
        {
            SyncFileNamesToEditor(vm);
        }

        // Layout-relevant flags.
        if (e.PropertyName == nameof(vm.IsPreviewVisible)
            || e.PropertyName == nameof(vm.IsOutlineVisible)
            || e.PropertyName == nameof(vm.IsProjectOpen)
            || e.PropertyName == nameof(vm.IsFocusMode))
        {
            // Any one of these four flags causes the whole editor layout to be recomputed.
            UpdateEditorLayout(vm);
        }

        // EditorContent – push the text into the editors unless the change
        // originated from the editor itself (avoids a sync loop).
        if (e.PropertyName == nameof(ProjectsViewModel.EditorContent)
            && !_suppressVmEditorContentSync)
        {
            // A null EditorContent becomes an empty string, and each editor is updated only if it
            // has been created.
            if (_codeEditor is not null)
                PushVmTextIntoEditor(vm.EditorContent ?? string.Empty);
            if (_markdownSourceEditor is not null)
                PushVmTextIntoMarkdownSource(vm.EditorContent ?? string.Empty);
        }

        // Switch file in VM → re-apply syntax highlighting for this file.
        if (e.PropertyName == nameof(ProjectsViewModel.CurrentFileName)
            && _codeEditor is not null)
        {
            // Highlighting is reapplied only when the code editor exists; a file switch before
            // that has no effect here.
            ApplyHighlightingFor(vm.CurrentFileName);
        }

        // XML view: VM toggled the switch, or a new file was set while in XML.
        if (e.PropertyName == nameof(ProjectsViewModel.IsXmlRenderedView)
            && vm.IsXmlRenderedView)
        {
            // Both triggers require IsXmlRenderedView, so a URI change made outside the XML view
            // is ignored until the view is turned on, which then reads the current XmlRenderedUri.
            EnsureXmlWebView(vm.XmlRenderedUri);
        }
        // A new URI while already in XML view navigates the existing WebView, or re-renders the
        // fallback.
        if (e.PropertyName == nameof(ProjectsViewModel.XmlRenderedUri)
            && vm.IsXmlRenderedView)
        {
            EnsureXmlWebView(vm.XmlRenderedUri);
        }
    }

    /// <summary>
    /// Creates the WebView (loaded via reflection) on first call and
    /// navigates it to the given URL. If the WebView cannot be created,
    /// the document is rendered natively instead.
    /// </summary>
    private void EnsureXmlWebView(string? url)
    {
        // Without a host nothing happens, and the failure latch is not touched either.
        if (_xmlRenderHost is null) return;

        // Creation is tried only while no WebView exists and no earlier attempt has failed.
        if (_xmlWebView is null && !_xmlWebViewFailed)
        {
            try
            {
                // Loading the assembly by name means a missing assembly throws here and lands in
                // the catch block.
                var assembly = System.Reflection.Assembly.Load("Avalonia.WebView");
                // throwOnError makes a missing type throw instead of returning null, so it also
                // reaches the catch block.
                var webViewType = assembly.GetType("AvaloniaWebView.WebView", throwOnError: true)!;
                var webView = Activator.CreateInstance(webViewType)!;
                // If no Url property exists, urlProp is null and the setter closure silently does
                // nothing.
                var urlProp = webViewType.GetProperty("Url");

                _setXmlWebViewUrl = u =>
                {
                    if (urlProp is null) return;
                    // An empty string maps to a null Uri; new Uri also throws on a relative
                    // string, and that exception is swallowed at the call site.
                    if (urlProp.PropertyType == typeof(Uri))
                        urlProp.SetValue(webView, string.IsNullOrEmpty(u) ? null : new Uri(u));
                    else
                        urlProp.SetValue(webView, u);
                };

                _xmlWebView = webView;
                // The WebView replaces whatever the host showed before.
                _xmlRenderHost.Content = webView;
            }
            catch (Exception ex)
            {
                // On failure the latch is set and the fallback renders the current URL at once, so
                // the first request still shows something.
                _xmlWebViewFailed = true;
                _xmlWebViewError = ex.GetBaseException().Message;
                BuildHtmlTextFallback(url);
                return;
            }
        }

        if (_xmlWebView is not null)
        {
            // A null url is sent as an empty string; any exception thrown by navigation is
            // swallowed.
            try { _setXmlWebViewUrl?.Invoke(url ?? ""); } catch { }
            return;
        }

        if (_xmlWebViewFailed)
        {
            // Path taken by every call after a failed creation.
            BuildHtmlTextFallback(url);
        }
    }

    /// <summary>
    /// Renders the referenced document as a simple Avalonia content tree
    /// when no WebView is available. The page's own CSS is ignored;
    /// typography and colors stay Avalonia-native.
    /// </summary>
    private async void BuildHtmlTextFallback(string? url)
    {
        // Returns quietly when there is no host to render into.
        if (_xmlRenderHost is null) return;

        // Faint ellipsis placeholder shown while the file loads.
        _xmlRenderHost.Content = new TextBlock
        {
            Text = "…",
            Margin = new Thickness(20),
            Opacity = 0.4,
            FontSize = 12
        };

        // Only a resolvable local path that exists is rendered; otherwise the message shows the
        // raw url as given.
        var local = TryResolveLocalPath(url);
        if (local is null || !File.Exists(local))
        {
            _xmlRenderHost.Content = new TextBlock
            {
                Text = "Datei konnte nicht gefunden werden: " + url,
                Margin = new Thickness(20),
                TextWrapping = TextWrapping.Wrap,
            };
            return;
        }

        HtmlDocument doc;
        try
        {
            // The file is parsed on the thread pool; ConfigureAwait(true) resumes on the captured
            // UI context, so the control assignments below run on the UI thread.
            doc = await Task.Run(() =>
            {
                var d = new HtmlDocument();
                d.Load(local);
                return d;
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _xmlRenderHost.Content = new TextBlock
            {
                Text = "Fehler beim Lesen: " + ex.Message,
                Margin = new Thickness(20),
                TextWrapping = TextWrapping.Wrap,
            };
            return;
        }

        // Host is checked again after the await, before any controls are built.
        if (_xmlRenderHost is null) return;

        // Root container — a centred "paper" column with sensible padding.
        var body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
        // Centred reading column capped at 760 pixels wide.
        var paper = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(40, 24, 40, 40),
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Renders the body's children, or the whole document's children when there is no body
        // element.
        RenderHtmlNode(body, paper);

        // Horizontal scrolling is disabled so the text wraps to the available width instead of
        // overflowing sideways.
        _xmlRenderHost.Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility =
                ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility =
                ScrollBarVisibility.Auto,
            Content = paper,
        };
    }

    /// <summary>
    /// Renders the element children of one HTML node into an Avalonia target
    /// panel. Handles headings, paragraphs, lists, rules, quotes and code;
    /// structural and unknown elements are descended into, while scripts,
    /// styles and images are skipped. No CSS engine.
    /// </summary>
    internal static void RenderHtmlNode(HtmlNode node, StackPanel target)
    {
        // Only element nodes are processed, so text nodes sitting directly under this node are
        // skipped.
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType != HtmlNodeType.Element) continue;

            var tag = child.Name.ToLowerInvariant();
            switch (tag)
            {
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                {
                    // The level comes from the tag's second character and the size drops by 3 per
                    // level: h1 gets 30, h3 gets 30 - 2*3 = 24, h6 gets 15.
                    int level = int.Parse(tag[1].ToString());
                    double px = 30 - (level - 1) * 3;
                    target.Children.Add(new SelectableTextBlock
                    {
                        Text = HtmlText(child),
                        FontSize = px,
                        FontWeight = FontWeight.SemiBold,
                        FontFamily = new FontFamily("Georgia, Liberation Serif, serif"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, level == 1 ? 8 : 12, 0, 4)
                    });
                    break;
                }

                case "p":
                    // Paragraph children, including inline formatting, are handled by
                    // BuildInlineParagraph.
                    target.Children.Add(BuildInlineParagraph(child));
                    break;

                case "ul":
                case "ol":
                {
                    var list = new StackPanel { Spacing = 4, Margin = new Thickness(20, 4, 0, 4) };
                    // Numbering restarts at 1 for each list and counts only li elements, so other
                    // children do not advance it.
                    int ordinal = 1;
                    foreach (var li in child.ChildNodes)
                    {
                        if (li.NodeType != HtmlNodeType.Element
                            || !string.Equals(li.Name, "li", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Ordered lists produce markers such as "1." and "2."; unordered lists use
                        // a bullet.
                        var marker = tag == "ol" ? $"{ordinal++}." : "•";

                        // The Auto marker column, together with MinWidth 24, keeps item text
                        // aligned from row to row.
                        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0) };
                        var markerText = new TextBlock { Text = marker, FontSize = 13, MinWidth = 24,
                                                          Margin = new Thickness(0, 0, 8, 0) };
                        markerText.Foreground = Brushes.Gray;
                        Grid.SetColumn(markerText, 0);
                        row.Children.Add(markerText);

                        var textBlock = BuildInlineParagraph(li);
                        Grid.SetColumn(textBlock, 1);
                        row.Children.Add(textBlock);
                        list.Children.Add(row);
                    }
                    target.Children.Add(list);
                    break;
                }

                case "hr":
                    // Horizontal rule drawn as a 1-pixel grey border.
                    var rule = new Border
                    {
                        Height = 1, Background = Brushes.LightGray,
                        Margin = new Thickness(0, 12, 0, 12)
                    };
                    target.Children.Add(rule);
                    break;

                case "blockquote":
                    var quote = new Border
                    {
                        BorderThickness = new Thickness(3, 0, 0, 0),
                        BorderBrush = Brushes.LightGray,
                        Padding = new Thickness(12, 4, 4, 4),
                        Margin = new Thickness(0, 4, 0, 4)
                    };
                    var quoteInner = new StackPanel { Spacing = 6 };
                    // Quote contents are rendered by recursion; if no controls come out of it, for
                    // example a quote holding only plain text, its text is shown in italics
                    // instead.
                    RenderHtmlNode(child, quoteInner);
                    if (quoteInner.Children.Count == 0)
                        quoteInner.Children.Add(new SelectableTextBlock
                        { Text = HtmlText(child), FontStyle = FontStyle.Italic, TextWrapping = TextWrapping.Wrap });
                    quote.Child = quoteInner;
                    target.Children.Add(quote);
                    break;

                case "pre":
                case "code":
                {
                    var mono = new Border
                    {
                        Background = Brushes.WhiteSmoke,
                        Padding = new Thickness(10, 6),
                        CornerRadius = new CornerRadius(4),
                        Margin = new Thickness(0, 4, 0, 4)
                    };
                    // The node's InnerText is shown as-is in monospace, so any nested markup is
                    // flattened to text.
                    mono.Child = new SelectableTextBlock
                    {
                        Text = child.InnerText,
                        FontFamily = new FontFamily("JetBrains Mono, Menlo, Consolas, monospace"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    };
                    target.Children.Add(mono);
                    break;
                }

                // structural wrappers — descend
                case "div":
                // Structural wrappers and table parts are flattened: their children render one
                // after another, with no table grid.
                case "section":
                case "main":
                case "article":
                case "header":
                case "footer":
                case "nav":
                case "aside":
                case "table":
                case "thead" or "tbody" or "tr":
                case "td" or "th":
                    RenderHtmlNode(child, target);
                    break;

                case "style":
                case "script":
                case "noscript":
                    // These elements are dropped together with everything inside them.
                    break; // drop — no CSS engine

                case "img":
                    // Images are not rendered; keep the text flow legible instead.
                    break;

                case "br":
                    // A line break at block level adds nothing.
                    break;

                default:
                    // Unknown elements are descended into, so their element children render, but
                    // their own direct text is skipped by the element filter.
                    RenderHtmlNode(child, target);
                    break;
            }
        }
    }

    /// <summary>
    /// Builds one wrapping text block for a p or li node.
    /// </summary>
    private static SelectableTextBlock BuildInlineParagraph(HtmlNode pNode)
    {
        var paragraph = new SelectableTextBlock
        {
            FontSize = 14,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap
        };
        var runContainer = new InlineCollection();
        // Inline runs are collected starting with bold and italic both off.
        AppendInlines(pNode, runContainer, bold: false, italic: false);
        // If no inlines were produced, the node's plain text from HtmlText is used instead.
        if (runContainer.Count == 0)
            paragraph.Text = HtmlText(pNode);
        else
            paragraph.Inlines = runContainer;
        return paragraph;
    }


}
}
