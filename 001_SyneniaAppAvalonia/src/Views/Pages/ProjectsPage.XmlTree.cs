/*
 * Builds in code the visual for one XML element row, rendered as `<Name>` followed by an optional
 * attribute summary and text value. Text and visibility bindings read Name, AttributeSummary,
 * HasAttributes and TextValue from whatever DataContext the host assigns to the returned panel.
 * Fonts and colours come from theme resources resolved by key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class ProjectsPage : UserControl
{
    private partial class ProjectsPageBuilder
    {
        /// <summary>
        /// Returns the panel typed as object. Its bindings stay unresolved until the host sets a
        /// DataContext.
        /// </summary>
        public static object BuildXmlNodeItem(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var openBracket = new TextBlock
            {
                Text = "<",
                FontSize = 12
            };
            // A dynamic resource lookup keeps tracking the key, so a theme or resource swap
            // restyles rows that are already built.
            openBracket.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFontFamily"));
            openBracket.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            panel.Children.Add(openBracket);

            var name = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            // The binding path is relative to the DataContext, so the element name follows the
            // bound item.
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFontFamily"));
            name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
            panel.Children.Add(name);

            var closeBracket = new TextBlock
            {
                Text = ">",
                FontSize = 12
            };
            closeBracket.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFontFamily"));
            closeBracket.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            panel.Children.Add(closeBracket);

            var attributeSummary = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(4, 0, 0, 0)
            };
            attributeSummary.Bind(TextBlock.TextProperty, new Binding("AttributeSummary"));
            attributeSummary.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFontFamily"));
            attributeSummary.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            // Hidden whenever HasAttributes is false, regardless of what AttributeSummary holds.
            attributeSummary.Bind(Visual.IsVisibleProperty, new Binding("HasAttributes"));
            panel.Children.Add(attributeSummary);

            var textValue = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(6, 0, 0, 0)
            };
            textValue.Bind(TextBlock.TextProperty, new Binding("TextValue"));
            textValue.Bind(TextBlock.FontFamilyProperty, new DynamicResourceExtension("MonoFontFamily"));
            textValue.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            // The converter hides the value when it is null or empty. For example, TextValue "" is
            // hidden and "42" is shown.
            textValue.Bind(Visual.IsVisibleProperty, new Binding("TextValue")
            {
                Converter = StringConverters.IsNotNullOrEmpty
            });
            panel.Children.Add(textValue);

            return panel;
        }
    }
}
