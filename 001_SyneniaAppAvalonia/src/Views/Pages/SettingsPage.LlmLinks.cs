/*
 * Builds three small control trees in code for the settings page: a link button, a model name row
 * with a legacy badge, and a collapsible hint. Their text, visibility and icon come from bindings
 * to properties of the DataContext by name, so each tree shows whatever item it is given. Colours
 * are bound as dynamic resources so they follow resource changes such as a theme switch. Hint
 * titles and bodies are resource keys resolved through LocalizationKeyConverter, which falls back
 * to showing the key itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons.Avalonia;
using System;

namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        private Control BuildLlmReferenceLink()
        {
            var button = new Button
            {
                Padding = new Thickness(0, 2, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            button.Classes.Add("SyneniaGhost");
            // The item's Url is kept in Tag on each button, while all buttons share the same Click
            // handler.
            button.Bind(Control.TagProperty, new Binding("Url"));
            button.Click += OpenLlmReferenceLink_Click;

            var text = new TextBlock { FontSize = 11 };
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));

            // The line reads arrow, bound title, separator, bound topic; with Title "Docs" and
            // Topic "API" it renders "↗ Docs   ·   API", since the two single-space inlines add
            // one space on each side of the padded dot.
            text.Inlines!.Add(new Run { Text = "↗ " });
            var titleRun = new Run();
            titleRun.Bind(Run.TextProperty, new Binding("Title"));
            text.Inlines.Add(titleRun);
            text.Inlines.Add(" ");
            text.Inlines.Add(new Run { Text = "  ·  " });
            text.Inlines.Add(" ");
            var topicRun = new Run();
            topicRun.Bind(Run.TextProperty, new Binding("Topic"));
            // Only this run overrides the inherited foreground, so the topic alone appears muted.
            topicRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            text.Inlines.Add(topicRun);

            button.Content = text;
            return button;
        }

        private Control BuildModelEntry()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };

            var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            panel.Children.Add(name);

            var legacyBadge = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 1, 4, 1)
            };
            legacyBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceSubtle"));
            // The badge is shown only while IsLegacy is true and is otherwise hidden.
            legacyBadge.Bind(Visual.IsVisibleProperty, new Binding("IsLegacy"));
            ToolTip.SetTip(legacyBadge, "Legacy / vom Anbieter abgekündigt");

            var legacyText = new TextBlock { Text = "⚠ Legacy", FontSize = 10 };
            legacyText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            legacyBadge.Child = legacyText;
            panel.Children.Add(legacyBadge);

            return panel;
        }

        private Control BuildHintExpander()
        {
            var expander = new Expander
            {
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };

            var icon = new MaterialIcon
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The converter is looked up once, when this method runs. If "StringToIconKind" is
            // missing or is not an IValueConverter, the cast yields null and the binding runs
            // without a converter.
            icon.Bind(MaterialIcon.KindProperty, new Binding("Icon")
            {
                Converter = this.FindResource("StringToIconKind") as IValueConverter
            });
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            header.Children.Add(icon);

            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("TitleKey") { Converter = LocalizationKeyConverter.Instance });
            title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            header.Children.Add(title);

            expander.Header = header;

            // The left margin of 26 equals the 16-pixel icon plus the header's 10-pixel spacing,
            // so the body text lines up under the title text.
            var body = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(26, 4, 8, 8)
            };
            body.Bind(TextBlock.TextProperty, new Binding("BodyKey") { Converter = LocalizationKeyConverter.Instance });
            body.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            expander.Content = body;

            return expander;
        }
    }

    /// <summary>
    /// Wandelt einen i18n-Schlüssel in den lokalisierten Text um. Wird kein
    /// passender Ressourceneintrag gefunden, bleibt der Wert unverändert.
    /// </summary>
    public class LocalizationKeyConverter : IValueConverter
    {
        /// <summary>
        /// The converter holds no state, so one shared instance serves every binding.
        /// </summary>
        public static readonly LocalizationKeyConverter Instance = new();
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A lookup runs only for a non-empty string while an Application exists. A found entry
            // replaces the key, and an entry stored as null falls back to the key. Anything else,
            // such as a missing "Hint.Title", is returned unchanged and shown as the raw key.
            if (value is string key && !string.IsNullOrEmpty(key) && global::Avalonia.Application.Current?.Resources.TryGetResource(key, null, out var resource) == true)
                return resource ?? key;
            return value;
        }
        /// <summary>
        /// Only one-way use is supported; converting back always throws.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
