/*
 * Builds, in code, the two control trees the settings page uses as row templates, each a
 * StackPanel whose bindings resolve against the DataContext it is later given. The field row reads
 * Field.Label, Field.Description, Field.Placeholder, Value and IsPassword. The status row reads
 * Name, Display and StatusBadge. Both methods are static and build a fresh tree on each call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Synenia.App.Core;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Services;
using Material.Icons.Avalonia;
using System;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPage : UserControl
{
    private static Control BuildSettingFieldTemplate()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 0, 10)
        };

        var label = new TextBlock();
        panel.Children.Add(label);
        label.Classes.Add("SettingLabel");
        label.Bind(TextBlock.TextProperty, new Binding("Field.Label"));

        var description = new TextBlock();
        panel.Children.Add(description);
        description.Classes.Add("SettingDescription");
        description.Bind(TextBlock.TextProperty, new Binding("Field.Description"));
        // The description is shown only when Field.Description is non-empty, so fields without one
        // collapse to label and input.
        description.Bind(Visual.IsVisibleProperty, new Binding("Field.Description")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        description.TextWrapping = TextWrapping.Wrap;

        // Two text boxes share the same two-way Value binding, and IsPassword makes exactly one
        // visible, so switching between plain and masked entry keeps the same text in the view
        // model.
        var plainBox = new TextBox();
        panel.Children.Add(plainBox);
        plainBox.Classes.Add("SyneniaTextBox");
        plainBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        plainBox.Bind(TextBox.WatermarkProperty, new Binding("Field.Placeholder"));
        // The leading "!" in the path negates the boolean, making this box the inverse of the
        // password box.
        plainBox.Bind(Visual.IsVisibleProperty, new Binding("!IsPassword"));

        var passwordBox = new TextBox();
        panel.Children.Add(passwordBox);
        passwordBox.Classes.Add("SyneniaTextBox");
        passwordBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        passwordBox.Bind(TextBox.WatermarkProperty, new Binding("Field.Placeholder"));
        // Only the displayed characters are masked; Value still receives the plain text.
        passwordBox.PasswordChar = '•';
        passwordBox.Bind(Visual.IsVisibleProperty, new Binding("IsPassword"));

        return panel;
    }

    /// <summary>
    /// Stacks the Name line in semi-bold over a horizontal row of the display text and the status
    /// badge, both in smaller muted text.
    /// </summary>
    private static Control BuildStatusItemTemplate()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(4, 2, 4, 2)
        };

        var name = new TextBlock();
        panel.Children.Add(name);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.FontWeight = FontWeight.SemiBold;
        name.FontSize = 13;

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        panel.Children.Add(details);

        var display = new TextBlock();
        details.Children.Add(display);
        display.Bind(TextBlock.TextProperty, new Binding("Display"));
        display.FontSize = 11;
        // Binding to the resource observable, rather than reading the brush once, lets the colour
        // follow later changes to the TextMuted resource.
        display.Bind(TextBlock.ForegroundProperty, display.GetResourceObservable("TextMuted"));

        var badge = new TextBlock();
        details.Children.Add(badge);
        badge.Bind(TextBlock.TextProperty, new Binding("StatusBadge"));
        badge.FontSize = 10;
        badge.Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable("TextMuted"));

        return panel;
    }
}
