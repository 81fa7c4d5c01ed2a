/*
 * Turns Markdig code, quote and image nodes into EditableBlock instances for the WYSIWYG editor,
 * each built around a TextBox from CreateEditableTextBox. Code and quote blocks stack a rendered,
 * non-interactive view beneath a transparent TextBox and swap them on focus, so raw text is edited
 * while the formatted form shows otherwise. Image previews keep their markdown in a hidden
 * TextBox. Every builder appends an add-paragraph button that looks up the block's current
 * position in _blocks and inserts an empty paragraph after it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

public partial class WysiwygEditorControl : UserControl
{
	/// <summary>
	/// The language comes only from a fenced block's info string, so indented code gets an empty
	/// lang with no label and no highlighting. For example, "```Mermaid" yields lang "Mermaid", and
	/// the case-insensitive compare makes isMermaid true.
	/// </summary>
	private EditableBlock CreateCodeBlock(Markdig.Syntax.LeafBlock codeBlock)
	{
		var codeText = GetLeafBlockText(codeBlock);
		var lang = (codeBlock as FencedCodeBlock)?.Info?.Trim() ?? "";
		var isMermaid = string.Equals(lang, "mermaid", StringComparison.OrdinalIgnoreCase);

		var tb = CreateEditableTextBox(codeText, 12, FontWeight.Normal);
		tb.FontFamily = new FontFamily("Cascadia Code, JetBrains Mono, Consolas, Menlo, monospace");
		tb.Foreground = isMermaid ? SolidColorBrush.Parse("#4A6FA5") : GetBrush("TextPrimary");

		// Syntax highlighting overlay
		SelectableTextBlock? codeOverlay = null;
		// The lookup uses the lowercased language, so "Python" matches a "python" key. Languages
		// with no keyword entry fall through to a plain, always-visible TextBox.
		if (!string.IsNullOrEmpty(lang) && LanguageKeywords.ContainsKey(lang.ToLowerInvariant()))
		{
			codeOverlay = new SelectableTextBlock
			{
				FontFamily = new FontFamily("Cascadia Code, JetBrains Mono, Consolas, Menlo, monospace"),
				FontSize = 12,
				TextWrapping = TextWrapping.Wrap,
				IsHitTestVisible = false,
				LineHeight = 18
			};
			ApplySyntaxHighlighting(codeOverlay, codeText, lang.ToLowerInvariant());

			// Focus shows the raw TextBox and hides the overlay. Losing focus re-highlights from
			// the current tb.Text, so edits appear in the overlay only after the caret leaves.
			tb.GotFocus += (_, _) =>
			{
				codeOverlay.IsVisible = false;
				tb.Foreground = GetBrush("TextPrimary");
			};
			tb.LostFocus += (_, _) =>
			{
				codeOverlay.IsVisible = true;
				tb.Foreground = Brushes.Transparent;
				ApplySyntaxHighlighting(codeOverlay, tb.Text ?? "", lang.ToLowerInvariant());
			};
			// Make textbox invisible until focused — overlay handles rendering
			tb.Foreground = Brushes.Transparent;
		}

		var stack = new StackPanel();
		if (!string.IsNullOrEmpty(lang))
		{
			stack.Children.Add(new Border
			{
				Background = isMermaid ? SolidColorBrush.Parse("#E8EFFF") : SolidColorBrush.Parse("#E8E8E8"),
				CornerRadius = new CornerRadius(3),
				Padding = new Thickness(6, 2),
				Margin = new Thickness(0, 0, 0, 4),
				HorizontalAlignment = HorizontalAlignment.Left,
				Child = new TextBlock
				{
					Text = lang,
					FontSize = 10,
					FontWeight = FontWeight.SemiBold,
					Foreground = isMermaid ? SolidColorBrush.Parse("#4A6FA5") : SolidColorBrush.Parse("#666")
				}
			});
		}

		if (codeOverlay != null)
		{
			// Overlay mode: stack syntax-highlighted text beneath transparent editable text
			var overlayHost = new Panel();
			// Order matters here: the Panel draws later children on top, so the TextBox sits above
			// the overlay and takes input, while the overlay ignores hit tests.
			overlayHost.Children.Add(codeOverlay);
			overlayHost.Children.Add(tb);
			stack.Children.Add(overlayHost);
		}
		else
		{
			stack.Children.Add(tb);
		}

		var cb = new Border
		{
			Background = isMermaid ? SolidColorBrush.Parse("#F0F4FF") : GetBrush("CodeBlockBackground"),
			BorderBrush = isMermaid ? SolidColorBrush.Parse("#C0D0F0") : GetBrush("BorderDefault"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(6),
			Padding = new Thickness(12, 10),
			Margin = new Thickness(0, 4, 0, 4),
			Child = stack
		};

		var addBtn = CreateAddParagraphButton();

		if (isMermaid)
		{
			var container = new StackPanel { Spacing = 0 };
			container.Children.Add(cb);
			var mermaidPreview = new MermaidRendererControl
			{
				Source = codeText,
				MinHeight = 160,
				Margin = new Thickness(0, 4, 0, 4)
			};
			// The Mermaid preview follows every Text change, not only focus loss, so the diagram
			// updates while typing.
			tb.PropertyChanged += (_, e) =>
			{
				if (e.Property == TextBox.TextProperty)
					mermaidPreview.Source = tb.Text ?? "";
			};
			var previewBorder = new Border
			{
				Background = SolidColorBrush.Parse("#FFFCF5"),
				BorderBrush = GetBrush("BorderDefault"),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(6),
				Padding = new Thickness(8),
				Margin = new Thickness(0, 4, 0, 4),
				Child = mermaidPreview
			};
			container.Children.Add(previewBorder);
			container.Children.Add(addBtn);
			var editable = new EditableBlock(BlockType.Code, tb, container, 2, lang);
			// The index is looked up at click time because blocks may have been added or removed
			// since creation. If this block is no longer in _blocks, IndexOf gives -1 and nothing
			// is inserted.
			addBtn.Click += (_, _) =>
			{
				int idx = _blocks.IndexOf(editable);
				if (idx >= 0) InsertBlockAfter(idx, BlockType.Paragraph, "");
			};
			return editable;
		}
		else
		{
			var container = new StackPanel { Spacing = 0 };
			container.Children.Add(cb);
			container.Children.Add(addBtn);
			var editable = new EditableBlock(BlockType.Code, tb, container, 2, lang);
			addBtn.Click += (_, _) =>
			{
				int idx = _blocks.IndexOf(editable);
				if (idx >= 0) InsertBlockAfter(idx, BlockType.Paragraph, "");
			};
			return editable;
		}
	}

	/// <summary>
	/// The source slice is used only when the quote's span ends inside source. Each line then loses
	/// up to three leading spaces, the '&gt;' and one following space: "  &gt; hi" becomes "hi",
	/// while "&gt;  hi" keeps one space.
	/// </summary>
	private EditableBlock CreateQuoteBlock(QuoteBlock quote, string source)
	{
		// This is the fallback text: only direct paragraph children are collected, one per line,
		// so other nested blocks are left out.
		var sb = new List<string>();
		foreach (var block in quote)
		{
			if (block is ParagraphBlock p)
				sb.Add(GetInlineText(p.Inline!));
		}
		// Where the source is at hand, its lines without the markers, so an edit keeps what the inline text drops
		// (a callout's [!type], strike-through, nested blocks).
		var text = quote.Span.End < source.Length
			? string.Join("\n", source[quote.Span.Start..(quote.Span.End + 1)].TrimEnd().Split('\n').Select(l => Regex.Replace(l, @"^ {0,3}> ?", "")))
			: string.Join("\n", sb);

		var tb = CreateEditableTextBox(text, 13, FontWeight.Normal);
		tb.FontStyle = FontStyle.Italic;
		var overlay = CreateFormattedOverlay(text, 13);
		overlay.FontStyle = FontStyle.Italic;
		overlay.Foreground = SolidColorBrush.Parse("#6B7280");

		// Container for overlay + editable
		var overlayHost = new Panel();
		overlayHost.Children.Add(overlay);
		overlayHost.Children.Add(tb);

		// This mirrors the code-block focus swap. After the overlay is rebuilt from the edited
		// text, its italic style and grey foreground are set again.
		tb.GotFocus += (_, _) =>
		{
			overlay.IsVisible = false;
			tb.Foreground = SolidColorBrush.Parse("#6B7280");
		};
		tb.LostFocus += (_, _) =>
		{
			overlay.IsVisible = true;
			tb.Foreground = Brushes.Transparent;
			UpdateFormattedOverlay(overlay, tb.Text ?? "", 13);
			overlay.FontStyle = FontStyle.Italic;
			overlay.Foreground = SolidColorBrush.Parse("#6B7280");
		};
		// Hide textbox until focused
		tb.Foreground = Brushes.Transparent;

		var border = new Border
		{
			BorderBrush = SolidColorBrush.Parse("#93B5FF"),
			BorderThickness = new Thickness(3, 0, 0, 0),
			Background = GetBrush("AccentBlueSubtle"),
			Padding = new Thickness(12, 6, 8, 6),
			Margin = new Thickness(0, 4, 0, 4),
			CornerRadius = new CornerRadius(0, 6, 6, 0),
			Child = overlayHost
		};
		var addBtn = CreateAddParagraphButton();
		var containerPanel = new StackPanel { Spacing = 0 };
		containerPanel.Children.Add(border);
		containerPanel.Children.Add(addBtn);
		var quoteBlock = new EditableBlock(BlockType.Quote, tb, containerPanel, 2, null);
		addBtn.Click += (_, _) =>
		{
			int idx = _blocks.IndexOf(quoteBlock);
			if (idx >= 0) InsertBlockAfter(idx, BlockType.Paragraph, "");
		};
		return quoteBlock;
	}

	/// <summary>
	/// Returns null for an empty URL, an http/https URL (remote images are not fetched), a data URI
	/// without a comma, or a local file that does not exist. Any exception during decoding or
	/// loading also yields null.
	/// </summary>
	private EditableBlock? CreateImagePreviewBlock(LinkInline imgLink)
	{
		var url = imgLink.Url;
		if (string.IsNullOrEmpty(url)) return null;

		// The caption appears only when the first inline child is a literal. Otherwise altText is
		// empty and no caption is added.
		var altText = (imgLink.FirstChild is Markdig.Syntax.Inlines.LiteralInline lit) ? lit.Content.ToString() : "";

		try
		{
			global::Avalonia.Media.Imaging.Bitmap? bitmap = null;
			if (url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
			{
				// Decode base64 data URI preview
				int commaIdx = url.IndexOf(',');
				if (commaIdx > 0)
				{
					// Everything after the first comma is treated as the base64 payload, as in
					// "data:image/png;base64,<payload>". The media-type part before the comma is
					// not checked further.
					byte[] bytes = Convert.FromBase64String(url.Substring(commaIdx + 1));
					using var ms = new System.IO.MemoryStream(bytes);
					bitmap = new global::Avalonia.Media.Imaging.Bitmap(ms);
				}
			}
			else if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
			{
				// Relative URLs resolve against BasePath when it is set, or against the process's
				// current directory otherwise. A rooted URL wins over BasePath, because
				// Path.Combine returns the second path when it is rooted.
				string fullPath = !string.IsNullOrEmpty(BasePath)
					? System.IO.Path.GetFullPath(System.IO.Path.Combine(BasePath, url))
					: System.IO.Path.GetFullPath(url);
				if (System.IO.File.Exists(fullPath))
				{
					bitmap = new global::Avalonia.Media.Imaging.Bitmap(fullPath);
				}
			}

			if (bitmap != null)
			{
				// Display image
				var img = new global::Avalonia.Controls.Image
				{
					Source = bitmap,
					MaxWidth = 500,
					MaxHeight = 300,
					Stretch = global::Avalonia.Media.Stretch.Uniform,
					HorizontalAlignment = HorizontalAlignment.Left,
					Margin = new Thickness(0, 4, 0, 2)
				};
				var stack = new StackPanel { Spacing = 2 };
				stack.Children.Add(img);
				if (!string.IsNullOrEmpty(altText))
					stack.Children.Add(new TextBlock
					{
						Text = altText,
						FontSize = 11,
						FontStyle = FontStyle.Italic,
						Foreground = SolidColorBrush.Parse("#9CA3AF")
					});

				// Hidden editable textbox holding the markdown source
				var imgTitle = string.IsNullOrEmpty(imgLink.Title) ? "" : $" \"{imgLink.Title.Replace("\"", "\\\"")}\"";
				// This rebuilds the image's markdown, escaping quotes in the title. A title of My
				// "pic" becomes ![alt](url "My \"pic\""), so the saved text stays parseable.
				var imgTb = CreateEditableTextBox($"![{GetInlineText(imgLink)}]({url}{imgTitle})", 12, FontWeight.Normal);
				imgTb.IsVisible = false;
				stack.Children.Add(imgTb);

				var addBtn = CreateAddParagraphButton();
				stack.Children.Add(addBtn);

				// The block is registered as a paragraph whose editor is the hidden TextBox, so
				// its text is the reconstructed markdown line rather than the displayed bitmap.
				var imageBlock = new EditableBlock(BlockType.Paragraph, imgTb, stack, 2, null);

				addBtn.Click += (_, _) =>
				{
					int idx = _blocks.IndexOf(imageBlock);
					if (idx >= 0) InsertBlockAfter(idx, BlockType.Paragraph, "");
				};

				return imageBlock;
			}
		}
		catch { }
		return null;
	}
}
