/*
 * Shows the open mail message and drives the compose toolbar. When the DataContext changes, the
 * page subscribes to the mail view model and re-renders the body each time `OpenMessage` changes.
 * An HTML body is parsed with HtmlAgilityPack into an Avalonia control tree: RenderBlock and
 * RenderHtmlNode build the block controls, and BuildInlineParagraph and AppendInlines build the
 * styled runs and clickable links inside them. If that yields nothing or parsing throws, the body
 * is shown as plain text. The remaining handlers open the IMAP and link dialogs, pass selected
 * compose text through composer methods, or navigate to the signatures page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using HtmlAgilityPack;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Dialogs;
using Synenia.App.Core.Models;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.ViewModels;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class MailPage : UserControl
{
    /// <summary>
    /// The view model this page is subscribed to. It is kept so the handler can be detached when
    /// the DataContext changes, so an old view model stops driving renders on this page.
    /// </summary>
    private MailViewModel? _vm;

    public MailPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // With handledEventsToo the handler runs even for presses a child has already marked
        // handled, such as the link presses handled in AppendInlines.
        AddHandler(PointerPressedEvent, MailListSurface_PointerPressed, handledEventsToo: true);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from the previous view model before replacing it, so only one source
        // triggers renders.
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;

        _vm = DataContext as MailViewModel;

        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
            // Render at once, because the new view model may already hold an open message and no
            // PropertyChanged will be raised for it.
            RenderOpenBody(_vm.OpenMessage);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only `OpenMessage` matters here; changes to any other property are ignored.
        if (e.PropertyName == nameof(MailViewModel.OpenMessage))
            RenderOpenBody(_vm?.OpenMessage);
    }

    private void RenderOpenBody(MailMessage? msg)
    {
        // The host is looked up by name on every render. If it is not found, nothing is shown.
        var host = this.FindControl<ContentControl>("MessageBodyHost");
        if (host is null) return;

        if (msg is null)
        {
            host.Content = null;
            return;
        }

        // HTML is tried first, but its result is used only when at least one control came out of
        // it.
        if (!string.IsNullOrEmpty(msg.BodyHtml))
        {
            try
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(msg.BodyHtml);

                // Fragments with no body tag are walked from the document root instead.
                var body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;

                var panel = new StackPanel { Spacing = 8 };
                RenderBlock(body, panel);

                // For example, a body holding only images, scripts or styles yields no children,
                // so the plain-text path below runs.
                if (panel.Children.Count > 0)
                {
                    host.Content = panel;
                    return;
                }
            }
            catch
            {
                // Fall through to plain text if HTML parsing fails
            }
        }

        // Fallback order is BodyText, then the raw BodyHtml shown as literal markup, then Snippet,
        // else an empty string.
        var text = msg.BodyText ?? msg.BodyHtml ?? msg.Snippet ?? string.Empty;
        host.Content = new SelectableTextBlock
        {
            Text = text,
            FontFamily = new FontFamily("-apple-system, SF Pro Text, Segoe UI, Helvetica, Arial, sans-serif"),
            FontSize = 14,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Walks only the element children of a node and maps each tag to block controls appended to
    /// target. Text nodes directly under the node are not rendered here. RenderBlock covers nodes
    /// whose content is all inline.
    /// </summary>
    private static void RenderHtmlNode(HtmlNode node, StackPanel target)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType != HtmlNodeType.Element)
                continue;

            var tag = child.Name.ToLowerInvariant();

            switch (tag)
            {
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                {
                    // The level comes from the tag's second character. For "h3": level 3, font
                    // size 22 - (3 - 1) * 2 = 18. h1 gives 22 and h6 gives 12, and only h1 gets
                    // the smaller top margin of 4.
                    var level = int.Parse(tag[1].ToString());
                    var fontSize = 22 - (level - 1) * 2;
                    var heading = new SelectableTextBlock
                    {
                        Text = HtmlText(child),
                        FontSize = fontSize,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, level == 1 ? 4 : 8, 0, 2)
                    };
                    target.Children.Add(heading);
                    break;
                }

                case "p":
                {
                    target.Children.Add(BuildInlineParagraph(child));
                    break;
                }

                case "ul" or "ol":
                {
                    var list = new StackPanel { Spacing = 3, Margin = new Thickness(20, 2, 0, 2) };
                    // Only li elements advance num, so other children do not skip numbers in an
                    // ordered list.
                    int num = 1;
                    foreach (var li in child.ChildNodes)
                    {
                        if (li.NodeType != HtmlNodeType.Element || !string.Equals(li.Name, "li", StringComparison.OrdinalIgnoreCase))
                            continue;

                        string bullet = tag == "ol" ? $"{num++}." : "•";
                        // The Auto column fits the marker and the star column takes the rest, so
                        // wrapped item text stays aligned after the bullet.
                        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                        var bulletBlock = new TextBlock
                        {
                            Text = bullet,
                            FontSize = 13,
                            MinWidth = 24,
                            Margin = new Thickness(0, 0, 8, 0),
                            Foreground = Brushes.Gray
                        };
                        Grid.SetColumn(bulletBlock, 0);
                        row.Children.Add(bulletBlock);

                        var textPanel = BuildInlineParagraph(li);
                        Grid.SetColumn(textPanel, 1);
                        row.Children.Add(textPanel);
                        list.Children.Add(row);
                    }
                    target.Children.Add(list);
                    break;
                }

                case "blockquote":
                {
                    var quote = new Border
                    {
                        BorderBrush = Brushes.LightGray,
                        BorderThickness = new Thickness(3, 0, 0, 0),
                        Padding = new Thickness(12, 4, 4, 4),
                        Margin = new Thickness(0, 4, 0, 4)
                    };
                    var quotePanel = new StackPanel { Spacing = 6 };
                    // Block children are rendered inside the quote. A quote holding only loose
                    // text yields no controls that way, because text nodes are skipped, so its
                    // whole decoded text is shown in italics instead.
                    RenderHtmlNode(child, quotePanel);
                    if (quotePanel.Children.Count == 0)
                        quotePanel.Children.Add(new SelectableTextBlock
                        {
                            Text = HtmlText(child),
                            FontStyle = FontStyle.Italic,
                            TextWrapping = TextWrapping.Wrap
                        });
                    quote.Child = quotePanel;
                    target.Children.Add(quote);
                    break;
                }

                // InnerText flattens any nested tags and keeps the original whitespace. It is
                // entity-decoded before display.
                case "pre" or "code":
                {
                    var codeBlock = new Border
                    {
                        Background = Brushes.WhiteSmoke,
                        Padding = new Thickness(10, 6),
                        CornerRadius = new CornerRadius(4),
                        Margin = new Thickness(0, 4, 0, 4),
                        Child = new SelectableTextBlock
                        {
                            Text = WebUtility.HtmlDecode(child.InnerText),
                            FontFamily = new FontFamily("JetBrains Mono, Menlo, Consolas, monospace"),
                            FontSize = 12,
                            TextWrapping = TextWrapping.Wrap
                        }
                    };
                    target.Children.Add(codeBlock);
                    break;
                }

                case "hr":
                {
                    target.Children.Add(new Border
                    {
                        Height = 1,
                        Background = Brushes.LightGray,
                        Margin = new Thickness(0, 8, 0, 8)
                    });
                    break;
                }

                // A block-level br adds nothing, because the panel's spacing already separates
                // blocks.
                case "br":
                    break;

                case "img":
                case "style":
                case "script":
                case "noscript":
                case "head":
                case "meta":
                case "link":
                case "title":
                    // skip non-content elements
                    break;

                // Rows and sections recurse into the same panel, so cells stack vertically and the
                // column layout is not kept.
                case "table" or "tbody" or "thead" or "tfoot" or "tr":
                {
                    // Tables are common in emails for layout; render children's content as blocks
                    RenderHtmlNode(child, target);
                    break;
                }

                case "td" or "th":
                {
                    // A cell with only inline content becomes one paragraph. It is added only when
                    // it has text or produced inlines. Other cells are walked for their blocks.
                    if (HasOnlyInlineContent(child))
                    {
                        var cell = BuildInlineParagraph(child);
                        if (!string.IsNullOrWhiteSpace(cell.Text) || (cell.Inlines is not null && cell.Inlines.Count > 0))
                            target.Children.Add(cell);
                    }
                    else
                    {
                        RenderHtmlNode(child, target);
                    }
                    break;
                }

                default:
                {
                    // Other tags, such as div or span, go through RenderBlock. An inline-only
                    // element becomes a paragraph; anything else is walked further.
                    RenderBlock(child, target);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A node holding only inline content becomes one paragraph, or nothing when it has no text;
    /// any other node is walked for its blocks. The body itself goes through here too, so text
    /// straight under it shows.
    /// </summary>
    private static void RenderBlock(HtmlNode node, StackPanel target)
    {
        // HtmlText trims its result, so a node with only whitespace adds no paragraph.
        if (HasOnlyInlineContent(node))
        {
            // Render as paragraph
            if (!string.IsNullOrWhiteSpace(HtmlText(node)))
                target.Children.Add(BuildInlineParagraph(node));
        }
        else
        {
            RenderHtmlNode(node, target);
        }
    }

    /// <summary>
    /// Text nodes and the listed inline tags pass; comments and other node types are ignored. An
    /// empty node returns true. For example, `&lt;div&gt;Hi &lt;b&gt;x&lt;/b&gt;&lt;/div&gt;` is
    /// inline-only, while `&lt;div&gt;&lt;p&gt;..&lt;/p&gt;&lt;/div&gt;` or a div containing an img
    /// is not.
    /// </summary>
    private static bool HasOnlyInlineContent(HtmlNode node)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Text) continue;
            if (child.NodeType == HtmlNodeType.Element)
            {
                var name = child.Name.ToLowerInvariant();
                bool inline = name is "strong" or "em" or "br" or "code" or "span" or "mark" or "small" or "a" or "b" or "i" or "u";
                if (!inline) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Builds one wrapping paragraph from the node's inline content. When AppendInlines produces no
    /// inline, the trimmed decoded text is set as plain Text instead.
    /// </summary>
    private static SelectableTextBlock BuildInlineParagraph(HtmlNode node)
    {
        var block = new SelectableTextBlock
        {
            FontSize = 14,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("-apple-system, SF Pro Text, Segoe UI, Helvetica, Arial, sans-serif")
        };

        var inlines = new InlineCollection();
        AppendInlines(node, inlines, bold: false, italic: false);
        if (inlines.Count == 0)
            block.Text = HtmlText(node);
        else
            block.Inlines = inlines;

        return block;
    }

    /// <summary>
    /// Recurses through the node, carrying the bold and italic state downward. For example,
    /// `&lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt;` yields one run that is both SemiBold and Italic.
    /// Tags without a case here, such as span, u or mark, pass their children through with the
    /// current state and add no styling of their own.
    /// </summary>
    private static void AppendInlines(HtmlNode node,
        InlineCollection target,
        bool bold, bool italic)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Text)
            {
                // Text is decoded here so entities like &amp; show as characters. Whitespace-only
                // runs are kept because they separate words between tags.
                var decoded = System.Net.WebUtility.HtmlDecode(child.InnerText);
                if (!string.IsNullOrEmpty(decoded))
                {
                    var run = new Run(decoded);
                    if (bold) run.FontWeight = FontWeight.SemiBold;
                    if (italic) run.FontStyle = FontStyle.Italic;
                    target.Add(run);
                }
            }
            else if (child.NodeType == HtmlNodeType.Element)
            {
                var tag = child.Name.ToLowerInvariant();
                switch (tag)
                {
                    case "br":
                        // Within a paragraph, a br becomes a real line break, unlike at block
                        // level.
                        target.Add(new LineBreak());
                        break;
                    case "strong" or "b":
                        AppendInlines(child, target, bold: true, italic);
                        break;
                    case "em" or "i":
                        AppendInlines(child, target, bold, italic: true);
                        break;
                    // Inline code takes its decoded InnerText and ignores the bold and italic state.
                    case "code":
                    {
                        var run = new Run(WebUtility.HtmlDecode(child.InnerText))
                        {
                            FontFamily = new FontFamily("JetBrains Mono, Menlo, Consolas, monospace")
                        };
                        target.Add(run);
                        break;
                    }
                    case "a":
                    {
                        // GetAttributeValue returns the empty default when href is absent. The
                        // value is decoded and trimmed before use.
                        var href = WebUtility.HtmlDecode(child.GetAttributeValue("href", ""))?.Trim() ?? string.Empty;
                        var label = WebUtility.HtmlDecode(child.InnerText);
                        // An anchor with no text, such as `<a href="...">` around an image, is
                        // labelled with its URL.
                        if (string.IsNullOrEmpty(label)) label = href;

                        // Links are hosted as TextBlocks inside InlineUIContainer so they can
                        // carry a hand cursor, a tooltip and a press handler, which plain Runs
                        // don't provide here.
                        var linkBlock = new TextBlock
                        {
                            Text = label,
                            Foreground = Brushes.SteelBlue,
                            // A background makes the whole link a target, the gaps between its words too.
                            Background = Brushes.Transparent,
                            TextDecorations = TextDecorations.Underline,
                            Cursor = new Cursor(StandardCursorType.Hand)
                        };
                        if (bold) linkBlock.FontWeight = FontWeight.SemiBold;
                        if (italic) linkBlock.FontStyle = FontStyle.Italic;

                        // Without an href the text is still styled as a link but gets no tooltip
                        // and no press handler.
                        if (!string.IsNullOrEmpty(href))
                        {
                            ToolTip.SetTip(linkBlock, href);
                            // The press is handled here: left to the surrounding SelectableTextBlock,
                            // it captures the pointer for a selection and the link never sees a tap.
                            linkBlock.PointerPressed += (_, e) =>
                            {
                                // Only a left-button press opens the URL; other buttons leave the
                                // event unhandled.
                                if (!e.GetCurrentPoint(linkBlock).Properties.IsLeftButtonPressed) return;
                                e.Handled = true;
                                OpenUrl(href);
                            };
                        }
                        target.Add(new InlineUIContainer { Child = linkBlock });
                        break;
                    }
                    default:
                        AppendInlines(child, target, bold, italic);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// InnerText joins the text of all descendants. The result is entity-decoded and trimmed, and
    /// is used for headings, the quote fallback and the emptiness checks.
    /// </summary>
    private static string HtmlText(HtmlNode node)
        => System.Net.WebUtility.HtmlDecode(node.InnerText).Trim();

    /// <summary>
    /// Ignores blank values, fragment-only links, javascript: links, strings that do not parse as
    /// absolute URIs (a relative path like "page.html"), and any scheme other than http, https or
    /// mailto.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        if (url.StartsWith("#") || url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
            return;
        try
        {
            // On macOS and Linux the URL is passed through ArgumentList as a single argument to
            // open or xdg-open. Elsewhere UseShellExecute hands it to the system's default
            // handler. Any launch failure is swallowed.
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("open");
                psi.ArgumentList.Add(url);
                Process.Start(psi);
            }
            else if (OperatingSystem.IsLinux())
            {
                var psi = new ProcessStartInfo("xdg-open");
                psi.ArgumentList.Add(url);
                Process.Start(psi);
            }
            else
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Returns silently when the DataContext is not a mail view model or no owning Window exists,
    /// since the dialog needs an owner. A null result means the dialog was cancelled, and then no
    /// account is added.
    /// </summary>
    private async void OnAddImapClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MailViewModel vm) return;
        var dialog = new ImapAccountDialog();
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return;
        var result = await dialog.ShowDialog<ImapAccountDialog.Result?>(owner);
        if (result is null) return;
        await vm.Accounts.AddImapAsync(result.DisplayName, result.Email, result.Password, result.Config);
    }

    /// <summary>
    /// Looked up by name on each access; null when the control is not found.
    /// </summary>
    private TextBox? BodyBox => this.FindControl<TextBox>("ComposeBodyBox");

    /// <summary>
    /// Read from the current DataContext on each access; null when it is not a mail view model.
    /// </summary>
    private MailComposerViewModel? Composer => (DataContext as MailViewModel)?.Composer;

    /// <summary>
    /// Each formatting handler passes a composer method as the transform to ApplyTransform. The
    /// heading handlers fix the levels at 1 and 2.
    /// </summary>
    private void OnFmtBold(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.WrapBold(s));
    private void OnFmtItalic(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.WrapItalic(s));
    private void OnFmtCode(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.WrapInlineCode(s));
    private void OnFmtH1(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.PrefixHeading(s, 1));
    private void OnFmtH2(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.PrefixHeading(s, 2));
    private void OnFmtBullet(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.PrefixBullet(s));
    private void OnFmtNumbered(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.PrefixNumberedList(s));
    private void OnFmtQuote(object? sender, RoutedEventArgs e) =>
        ApplyTransform(s => Composer!.PrefixQuote(s));
    /// <summary>
    /// The rule is inserted at the caret rather than transforming a selection. An empty string is
    /// inserted when there is no composer.
    /// </summary>
    private void OnFmtRule(object? sender, RoutedEventArgs e) =>
        InsertAtCaret(Composer?.InsertHorizontalRule() ?? "");

    private async void OnFmtLink(object? sender, RoutedEventArgs e)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return;

        var box = BodyBox;
        if (box is null) return;

        // Min and Max normalise a backward selection. For example, start 10 and end 4 give
        // Substring(4, 6). The bounds check below yields an empty string for an empty or
        // out-of-range selection.
        int selStart = Math.Min(box.SelectionStart, box.SelectionEnd);
        int selEnd = Math.Max(box.SelectionStart, box.SelectionEnd);
        string text = box.Text ?? string.Empty;
        string selected = selStart >= 0 && selEnd <= text.Length && selStart < selEnd
            ? text.Substring(selStart, selEnd - selStart)
            : string.Empty;

        var dlg = new MailLinkDialog();
        // Selected text pre-fills the dialog's label.
        if (!string.IsNullOrEmpty(selected))
            dlg.SetInitialLabel(selected);

        var result = await dlg.ShowDialog<MailLinkDialog.Result?>(owner);
        if (result is null) return;

        // The transform ignores its input and inserts the link built from the dialog's label and
        // URL.
        ApplyTransform(_ => Composer!.InsertLink(result.Label, result.Url));
    }

    private void OnOpenSignaturesClicked(object? sender, RoutedEventArgs e)
    {
        // The window view model is taken from the TopLevel's DataContext first, then from the
        // nearest ancestor Window.
        var vm = TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel;
        // Try to find MainWindowViewModel from the parent window's DataContext
        vm ??= this.FindAncestorOfType<Window>()?.DataContext as MainWindowViewModel;
        if (vm is null)
            return;

        // Navigation happens by selecting the signatures entry. If that entry is missing, nothing
        // changes.
        var item = vm.NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.MailSignatures);
        if (item is not null)
            vm.SelectedNavigationItem = item;
    }
}
