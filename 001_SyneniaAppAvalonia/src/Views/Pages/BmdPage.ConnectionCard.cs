/*
 * Builds the visual tree for one connection card in code: a header with name, base URL and an
 * "active" badge, a two-column details grid, and a row of action buttons. Text and visibility
 * bindings resolve against the card's own DataContext, so each card shows one connection item. The
 * buttons instead look up the enclosing ItemsControl and bind to commands on its DataContext,
 * passing the card's item as the parameter. Colours and tooltips come from resource observables,
 * so they update when those resources change. The static helpers keep no state, and each call
 * creates a new tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;


namespace Synenia.App.Avalonia.Views.Pages;

public partial class BmdPage : UserControl
{
    // Card shown for each connection in the list.
    private static Control BuildConnectionCard()
    {
        // Margins on the right and bottom only, so neighbouring cards get a 12-unit gap between
        // them without extra space on the leading edges.
        var card = new Border
        {
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(20),
            Width = 420
        };
        card.Classes.Add("SyneniaCard");

        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        // The order of these adds is the vertical order of the card's sections, with 12 units of
        // spacing between them.
        content.Children.Add(BuildHeader());
        content.Children.Add(BuildDetails());
        content.Children.Add(BuildActions());

        return card;
    }

    private static Control BuildHeader()
    {
        // With no row or column definitions, the titles and the badge share one cell, so the
        // badge's right and top alignment places it over the top-right corner.
        var header = new Grid();

        var titles = new StackPanel();
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        titles.Children.Add(name);

        var baseUrl = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        baseUrl.Bind(TextBlock.TextProperty, new Binding("BaseUrl"));
        // The brush is taken from the "TextSecondary" resource rather than set directly, so it
        // follows changes to that resource.
        baseUrl.Bind(TextBlock.ForegroundProperty, baseUrl.GetResourceObservable("TextSecondary"));
        titles.Children.Add(baseUrl);
        header.Children.Add(titles);

        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(10)
        };
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("AccentBlueSubtle"));
        // The badge is shown only while IsActive is true.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

        var badgeText = new TextBlock { Text = "active", FontSize = 10 };
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("AccentBlue"));
        badge.Child = badgeText;
        header.Children.Add(badge);

        return header;
    }

    private static Control BuildDetails()
    {
        var details = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
        };

        // The first two rows get a 2-unit bottom margin, and the last row gets 0, so there is no
        // gap below the grid.
        AddDetailLabel(details, 0, "User:", 2);
        AddDetailValue(details, 0, new Binding("Username"), 2);

        AddDetailLabel(details, 1, "Mandant:", 2);
        // When MandantNr is null, a dash is shown instead of empty text.
        AddDetailValue(details, 1, new Binding("MandantNr") { TargetNullValue = "—" }, 2);

        AddDetailLabel(details, 2, "Last test:", 0);
        AddDetailValue(details, 2, new Binding("LastTestStatus") { TargetNullValue = "—" }, 0);

        return details;
    }

    private static void AddDetailLabel(Grid grid, int row, string text, double bottomMargin)
    {
        // The right margin of 8 separates the Auto-width label column from the values.
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Margin = new Thickness(0, 0, 8, bottomMargin)
        };
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);
    }

    private static void AddDetailValue(Grid grid, int row, Binding binding, double bottomMargin)
    {
        var value = new TextBlock { FontSize = 11 };
        // Values keep their default margin when bottomMargin is 0.
        if (bottomMargin > 0)
            value.Margin = new Thickness(0, 0, 0, bottomMargin);
        value.Bind(TextBlock.TextProperty, binding);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        grid.Children.Add(value);
    }

    private static Control BuildActions()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        actions.Children.Add(CreateActionButton("SyneniaSecondary", "TestConnectionCommand",
            CreateIconWithText(MaterialIconKind.CheckNetworkOutline, "Test")));

        actions.Children.Add(CreateActionButton("SyneniaPrimary", "OpenExtractDialogCommand",
            CreateIconWithText(MaterialIconKind.DatabaseExport, "Extract")));

        var history = CreateActionButton("SyneniaSecondary", "OpenHistoryDialogCommand",
            CreateIcon(MaterialIconKind.History));
        // Icon-only buttons get their tooltip text from a resource.
        history.Bind(ToolTip.TipProperty, history.GetResourceObservable("Common_History"));
        actions.Children.Add(history);

        var config = CreateActionButton("SyneniaSecondary", "OpenConfigDialogCommand",
            CreateIcon(MaterialIconKind.Cog));
        config.Bind(ToolTip.TipProperty, config.GetResourceObservable("Common_ClickPathAliases"));
        actions.Children.Add(config);

        actions.Children.Add(CreateActionButton("SyneniaSecondary", "DeleteConnectionCommand",
            CreateIcon(MaterialIconKind.TrashCanOutline)));

        return actions;
    }

    private static Button CreateActionButton(string styleClass, string commandName, Control content)
    {
        var button = new Button { Content = content };
        button.Classes.Add(styleClass);
        // The card's DataContext is the item, so the command path is resolved on the nearest
        // ancestor ItemsControl's DataContext instead. If no such ancestor exists, the binding
        // finds no command.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // An empty Binding passes the card's own DataContext as the parameter, which tells the
        // shared command which connection was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static MaterialIcon CreateIcon(MaterialIconKind kind)
    {
        // All icons are 14×14, so icon-only and labelled buttons match in size.
        return new MaterialIcon { Kind = kind, Width = 14, Height = 14 };
    }

    private static Control CreateIconWithText(MaterialIconKind kind, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(CreateIcon(kind));
        panel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }
}
