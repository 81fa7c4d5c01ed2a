/*
 * Keeps this page subscribed to the mail view model's SelectedMessageIds changes as the
 * DataContext is swapped, and builds in code the visual tree for one draft row. The row shows
 * subject, recipient and last-update time, with open and delete buttons. Each button's command is
 * taken from the DataContext of the nearest ListBox ancestor, and the row's own draft is passed as
 * the command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Synenia.App.Avalonia.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class MailPage : UserControl
{
    /// <summary>
    /// Runs before the DataContext is replaced, so DataContext still holds the old model here.
    /// </summary>
    protected override void OnDataContextBeginUpdate()
    {
        base.OnDataContextBeginUpdate();
        if (DataContext is MailViewModel vm)
        {
            // The outgoing model drops the handler so it no longer keeps this page referenced.
            vm.SelectedMessageIds.CollectionChanged -= SelectedMessageIds_CollectionChanged;
        }
    }

    protected override void OnDataContextEndUpdate()
    {
        base.OnDataContextEndUpdate();
        if (DataContext is MailViewModel vm)
        {
            // Removing before adding leaves exactly one subscription even if the same model is set
            // again, so the handler never runs twice for one change.
            vm.SelectedMessageIds.CollectionChanged -= SelectedMessageIds_CollectionChanged;
            vm.SelectedMessageIds.CollectionChanged += SelectedMessageIds_CollectionChanged;
        }
    }

    /// <summary>
    /// Inside an item the DataContext is the draft itself, so commands on the list's model are
    /// reached through the nearest ListBox ancestor; "OpenDraftCommand" becomes the path
    /// "DataContext.OpenDraftCommand".
    /// </summary>
    private static Binding ListBoxContextBinding(string path)
    {
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBox)
            }
        };
    }

    /// <summary>
    /// The star column gives the text stack all width left over after the two auto-sized button
    /// columns, and long subjects or recipients are cut with an ellipsis instead of pushing the
    /// buttons out.
    /// </summary>
    private static Control BuildDraftItem()
    {
        var border = new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // A dynamic resource lets the brush follow resource changes at runtime rather than being
        // fixed when the row is built.
        border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        border.Child = grid;

        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 0);
        grid.Children.Add(details);

        var subject = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        subject.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
        details.Children.Add(subject);

        var recipient = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        recipient.Bind(TextBlock.TextProperty, new Binding("To"));
        recipient.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        details.Children.Add(recipient);

        var updated = new TextBlock { FontSize = 10 };
        // Shows day, abbreviated month name, four-digit year and 24-hour time.
        updated.Bind(TextBlock.TextProperty, new Binding("UpdatedAt") { StringFormat = "{0:dd MMM yyyy HH:mm}" });
        updated.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        details.Children.Add(updated);

        var openButton = new Button
        {
            FontSize = 10,
            Padding = new Thickness(8, 3, 8, 3)
        };
        Grid.SetColumn(openButton, 1);
        openButton.Classes.Add("SyneniaSecondary");
        openButton.Bind(Button.CommandProperty, ListBoxContextBinding("OpenDraftCommand"));
        // A path-less Binding yields the row's DataContext, so the command receives the draft this
        // row shows.
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        // The label comes from a resource key, so it changes with the loaded resources.
        openButton.Bind(ContentControl.ContentProperty, new DynamicResourceExtension("Mail_OpenDraft"));
        grid.Children.Add(openButton);

        var deleteButton = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(2),
            Margin = new Thickness(4, 0, 0, 0),
            Content = new MaterialIcon
            {
                Kind = MaterialIconKind.Delete,
                Width = 12,
                Height = 12
            }
        };
        Grid.SetColumn(deleteButton, 2);
        deleteButton.Classes.Add("SyneniaIcon");
        deleteButton.Bind(Button.CommandProperty, ListBoxContextBinding("DeleteDraftCommand"));
        // As with the open button, the draft of this row is passed to the delete command.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(deleteButton);

        return border;
    }
}
