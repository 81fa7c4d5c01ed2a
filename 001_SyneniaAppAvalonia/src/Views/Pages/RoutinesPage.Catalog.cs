/*
 * Builds, in code, the per-item visual trees for the routines page: a catalog entry showing name,
 * version, description and source label, and a credential field with label, optional hint, masked
 * editable value and key. Each control binds by property path to its DataContext, so the bound
 * items must expose those property names. Colors come from named resources resolved on each
 * control. Both methods are static and return a new panel per call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class RoutinesPage : UserControl
{
    private static Control BuildCatalogItem()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(2.0, 4.0, 2.0, 4.0)
        };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var version = new TextBlock
        {
            FontSize = 10
        };
        Grid.SetColumn(version, 1);
        // GetResourceObservable keeps the brush tied to the "TextMuted" resource, so the color
        // follows resource changes instead of being fixed at build time.
        version.Bind(TextBlock.ForegroundProperty, version.GetResourceObservable("TextMuted"));
        version.Bind(TextBlock.TextProperty, new Binding("Version"));
        header.Children.Add(version);

        panel.Children.Add(header);

        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2
        };
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        panel.Children.Add(description);

        var source = new TextBlock
        {
            FontSize = 10
        };
        source.Bind(TextBlock.ForegroundProperty, source.GetResourceObservable("TextMuted"));
        source.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
        panel.Children.Add(source);

        return panel;
    }

    private static Control BuildCredentialField()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
        };

        var label = new TextBlock();
        label.Classes.Add("SettingLabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        panel.Children.Add(label);

        var hint = new TextBlock();
        hint.Classes.Add("SettingDescription");
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        // Hides the hint when Hint is null or empty.
        hint.Bind(Visual.IsVisibleProperty, new Binding("Hint")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        panel.Children.Add(hint);

        var value = new TextBox();
        // TwoWay writes the user's edits back into the item's Value property.
        value.Bind(TextBox.TextProperty, new Binding("Value")
        {
            Mode = BindingMode.TwoWay
        });
        // Masks the value on screen only; the bound Value still holds the typed text.
        value.PasswordChar = '•';
        value.FontFamily = new FontFamily("ui-monospace, SF Mono, Menlo, monospace");
        panel.Children.Add(value);

        var key = new TextBlock
        {
            FontSize = 10
        };
        key.Bind(TextBlock.ForegroundProperty, key.GetResourceObservable("TextMuted"));
        key.Bind(TextBlock.TextProperty, new Binding("CredentialKey"));
        panel.Children.Add(key);

        return panel;
    }
}
