/*
 * Handles window-level input for the skill import dialog and builds the row shown for each catalog
 * skill. A pointer press outside any ButtonSpinner or TextBox clears keyboard focus, and Escape
 * detaches the DataContext and closes the window. The row builder returns a two-column grid whose
 * texts bind to the skill item's own properties. Its install button takes its command from the
 * enclosing ItemsControl's DataContext and passes the item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>
/// Modal for browsing and installing skills.
/// </summary>
public partial class SkillImportDialog : Window
{
    private async void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // If the press came from something that is not a Control, the handler returns and focus
        // stays as it is.
        var source = e.Source as Control;
        if (source is null) return;

        // Presses inside a spinner or text box keep their focus; a press anywhere else drops it,
        // and nothing happens when FocusManager is null.
        if (source.FindAncestorOfType<ButtonSpinner>() is null
            && source.FindAncestorOfType<TextBox>() is null)
        {
            FocusManager?.Focus(null);
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marking the key handled keeps Escape from being processed further once the window is
            // closing.
            e.Handled = true;
            // Clearing DataContext before Close leaves the bindings no longer pointing at the view
            // model.
            DataContext = null;
            Close();
        }
    }

    /// <summary>
    /// Row for one catalog skill: name, lazy-fetch badge, description and source on the
    /// left, the install button on the right.
    /// </summary>
    private static Control BuildCatalogSkillItem()
    {
        // The star column gives the text block all spare width, while the auto column is only as
        // wide as the install button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            Margin = new Thickness(4),
        };

        var info = new StackPanel { Spacing = 2 };
        Grid.SetColumn(info, 0);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var name = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        header.Children.Add(name);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4, 1, 4, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceSubtle"));
        // The badge is visible only while the item's IsRemoteOnly value is true.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsRemoteOnly"));
        var badgeText = new TextBlock { Text = "lazy fetch", FontSize = 9 };
        badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        badge.Child = badgeText;
        header.Children.Add(badge);

        info.Children.Add(header);

        // A long description wraps to at most three lines and ends in an ellipsis.
        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
        info.Children.Add(description);

        var sourceLabel = new TextBlock
        {
            FontSize = 10,
            FontFamily = new FontFamily("Cascadia Code,Consolas,monospace"),
        };
        sourceLabel.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));
        sourceLabel.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        info.Children.Add(sourceLabel);

        grid.Children.Add(info);

        var install = new Button
        {
            Content = "Install",
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(install, 1);
        // The command path starts at the ItemsControl ancestor, so the command is read from that
        // control's DataContext instead of the skill item the row is bound to.
        install.Bind(Button.CommandProperty, new Binding("DataContext.InstallCatalogSkillCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl),
            },
        });
        // An empty Binding passes the row's own DataContext, the skill item, as the command
        // parameter.
        install.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(install);

        return grid;
    }
}
