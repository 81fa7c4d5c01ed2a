/*
 * Builds, in code, one card of the settings page that shows an agent integration's name, icon,
 * config file path, a copyable config snippet, action buttons and a status line. Every changing
 * value comes from bindings on the card's inherited DataContext, so the same builder can serve any
 * item that exposes those members. Colours, fonts and button labels come from resource lookups
 * that keep tracking the resource, so theme or language changes reach the card without rebuilding
 * it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Builds one integration card entirely from bindings, so the card's DataContext must expose
    /// Icon, DisplayName, SyneniaEntryPresent, ConfigFilePath, Snippet, StatusMessage, CanInstall,
    /// CanOpenConfig and the three commands.
    /// </summary>
    private Control BuildAgentBridgeCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        // The look of the card comes from the SyneniaCard style class, not from properties set
        // here.
        card.Classes.Add("SyneniaCard");

        var content = new StackPanel
        {
            Spacing = 10
        };
        card.Child = content;

        // Three columns put the icon and badge at their natural widths, and the name takes all the
        // remaining space between them.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        content.Children.Add(header);

        var icon = new MaterialIcon
        {
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        // The icon name arrives as a string and is turned into an icon kind by the
        // StringToIconKind resource; if that lookup does not give an IValueConverter, the as cast
        // leaves Converter null.
        icon.Bind(MaterialIcon.KindProperty, new Binding("Icon")
        {
            Converter = this.FindResource("StringToIconKind") as IValueConverter
        });
        // GetResourceObservable follows the resource, so the icon's colour changes when the theme
        // does.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextPrimary"));
        header.Children.Add(icon);

        var textBlock = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(textBlock, 1);
        textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        header.Children.Add(textBlock);

        // The badge colours are fixed ARGB literals, not theme resources, so the badge looks the
        // same in every theme.
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Background = new ImmutableSolidColorBrush(0x1F22C55Eu)
        };
        Grid.SetColumn(badge, 2);
        // The badge appears only while SyneniaEntryPresent is true.
        badge.Bind(Visual.IsVisibleProperty, new Binding("SyneniaEntryPresent"));
        header.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF16A34Au)
        };
        badgeText.Bind(TextBlock.TextProperty, badgeText.GetResourceObservable("AgentBridge_Card_Connected"));
        badge.Child = badgeText;

        var configPath = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("ui-monospace, SF Mono, Menlo, monospace"),
            TextWrapping = TextWrapping.Wrap
        };
        configPath.Bind(TextBlock.ForegroundProperty, configPath.GetResourceObservable("TextMuted"));
        configPath.Bind(TextBlock.TextProperty, new Binding("ConfigFilePath"));
        // Visibility is bound to the string's Length, which relies on the binding turning a Length
        // of 0 into false, so an empty path hides this line.
        configPath.Bind(Visual.IsVisibleProperty, new Binding("ConfigFilePath.Length"));
        content.Children.Add(configPath);

        var snippetBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10)
        };
        snippetBorder.Bind(Border.BackgroundProperty, snippetBorder.GetResourceObservable("SurfaceHover"));
        snippetBorder.Bind(Border.BorderBrushProperty, snippetBorder.GetResourceObservable("BorderDefault"));
        content.Children.Add(snippetBorder);

        // A SelectableTextBlock lets the user select the snippet by hand as well as using the copy
        // button.
        var snippet = new SelectableTextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily("ui-monospace, SF Mono, Menlo, monospace"),
            TextWrapping = TextWrapping.Wrap
        };
        snippet.Bind(TextBlock.TextProperty, new Binding("Snippet"));
        snippetBorder.Child = snippet;

        // Three Auto columns hold the buttons, and the star column gives the status text the rest
        // of the row to wrap in.
        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*")
        };
        content.Children.Add(actions);

        // The copy button has no visibility binding, so it shows on every card.
        var copyButton = new Button();
        Grid.SetColumn(copyButton, 0);
        copyButton.Classes.Add("SyneniaSecondary");
        copyButton.Bind(Button.CommandProperty, new Binding("CopyCommand"));
        copyButton.Bind(ContentControl.ContentProperty, copyButton.GetResourceObservable("AgentBridge_Card_Copy"));
        actions.Children.Add(copyButton);

        var installButton = new Button
        {
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(installButton, 1);
        installButton.Classes.Add("SyneniaPrimary");
        installButton.Bind(Button.CommandProperty, new Binding("InstallCommand"));
        // Install and reveal are hidden separately through CanInstall and CanOpenConfig, so a card
        // can show only some of its actions.
        installButton.Bind(Visual.IsVisibleProperty, new Binding("CanInstall"));
        installButton.Bind(ContentControl.ContentProperty, installButton.GetResourceObservable("AgentBridge_Card_Install"));
        actions.Children.Add(installButton);

        var revealButton = new Button
        {
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(revealButton, 2);
        revealButton.Classes.Add("SyneniaGhost");
        revealButton.Bind(Button.CommandProperty, new Binding("OpenConfigCommand"));
        revealButton.Bind(Visual.IsVisibleProperty, new Binding("CanOpenConfig"));
        revealButton.Bind(ContentControl.ContentProperty, revealButton.GetResourceObservable("AgentBridge_Card_Reveal"));
        actions.Children.Add(revealButton);

        var status = new TextBlock
        {
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(status, 3);
        status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("TextSecondary"));
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // Like the path line, the status hides when StatusMessage has a Length of 0.
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage.Length"));
        actions.Children.Add(status);

        // The card is returned without a parent or DataContext, so its bindings only resolve once
        // the caller adds it under an item that exposes the expected members.
        return card;
    }
}
