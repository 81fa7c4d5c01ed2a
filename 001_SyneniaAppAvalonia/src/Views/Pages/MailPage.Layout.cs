/*
 * Builds the mail page's control tree in code and keeps the message list's multi-selection and the
 * view model's SelectedMessageIds in step both ways. List changes are copied into the collection
 * while _syncingSelection is set, and the collection handler skips its work during that copy, so
 * neither side echoes the other. The body host and the compose box are registered in a name scope
 * that is completed last.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.VisualTree;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Mail page layout: accounts bar, message list, open message, drafts and the Markdown composer.</summary>
public partial class MailPage
{
    private ListBox? _messageList;
    /// <summary>
    /// True only while the list is copying its selection into the view model.
    /// </summary>
    private bool _syncingSelection;

    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        var bodyHost = new ContentControl { Name = "MessageBodyHost" };
        var composeBox = new TextBox { Name = "ComposeBodyBox", AcceptsReturn = true, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, MinHeight = 160 };
        composeBox.Bind(TextBox.TextProperty, new Binding("Composer.BodyMarkdown") { Mode = BindingMode.TwoWay });
        nameScope.Register(bodyHost.Name, bodyHost);
        nameScope.Register(composeBox.Name, composeBox);

        _messageList = new ListBox { SelectionMode = SelectionMode.Multiple, ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildMessageItem(null!)) };
        _messageList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Messages"));
        _messageList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMessage") { Mode = BindingMode.TwoWay });
        _messageList.SelectionChanged += (_, _) =>
        {
            if (DataContext is not MailViewModel vm) return;
            var ids = _messageList.SelectedItems?.OfType<MailMessage>().Select(m => m.Id).ToList() ?? new();
            if (ids.SequenceEqual(vm.SelectedMessageIds)) return;
            _syncingSelection = true;
            vm.SelectedMessageIds.Clear();
            foreach (var id in ids) vm.SelectedMessageIds.Add(id);
            _syncingSelection = false;
        };

        var drafts = new ListBox { ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDraftItem()) };
        drafts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Drafts"));
        var identities = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildIdentityItem(null!)) };
        identities.Bind(ItemsControl.ItemsSourceProperty, new Binding("Accounts.Identities"));
        var attachments = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildAttachmentsPanel(null!)),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildAttachmentItem(null!)),
        };
        attachments.Bind(ItemsControl.ItemsSourceProperty, new Binding("Composer.Attachments"));

        var toolbar = new WrapPanel();
        foreach (var (label, handler) in new (string, EventHandler<global::Avalonia.Interactivity.RoutedEventArgs>)[]
        {
            ("B", OnFmtBold), ("I", OnFmtItalic), ("`", OnFmtCode), ("H1", OnFmtH1), ("H2", OnFmtH2), ("•", OnFmtBullet),
            ("1.", OnFmtNumbered), (">", OnFmtQuote), ("—", OnFmtRule), ("Link", OnFmtLink), ("📎", OnAttachClicked),
        })
        {
            // Not focusable, so a click leaves the focus and the selection in the body box.
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 4, 4), Focusable = false };
            button.Click += handler;
            toolbar.Children.Add(button);
        }

        var addImap = MailButton("Mail_ConnectImap");
        addImap.Click += OnAddImapClicked;
        var signatures = MailButton("Mail_Signature");
        signatures.Click += OnOpenSignaturesClicked;
        var saveDraft = MailButton("Mail_SaveDraft");
        saveDraft.Bind(Button.CommandProperty, new Binding("SaveDraftCommand"));
        var send = MailButton("Mail_Send");
        send.Bind(Button.CommandProperty, new Binding("SendCommand"));
        var status = new TextBlock { Foreground = global::Avalonia.Media.Brushes.IndianRed, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        status.Bind(TextBlock.TextProperty, new Binding("Accounts.Status"));

        var compose = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                MailText("Mail_Compose", 16),
                new TextBox { [!TextBox.TextProperty] = new Binding("Composer.To") { Mode = BindingMode.TwoWay }, [!TextBox.PlaceholderTextProperty] = new DynamicResourceExtension("Mail_To") },
                new TextBox { [!TextBox.TextProperty] = new Binding("Composer.Subject") { Mode = BindingMode.TwoWay }, [!TextBox.PlaceholderTextProperty] = new DynamicResourceExtension("Mail_SubjectPlaceholder") },
                toolbar, composeBox, attachments,
                new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { saveDraft, send } },
                MailText("Mail_DraftsTitle", 14), drafts,
            },
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*,360"), RowDefinitions = new RowDefinitions("Auto,*"), Margin = new Thickness(20) };
        grid.Children.Add(new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, [Grid.ColumnSpanProperty] = 3, Children = { MailText("Mail_Title", 24), addImap, signatures, identities, status } });
        grid.Children.Add(new ScrollViewer { [Grid.RowProperty] = 1, Content = _messageList });
        grid.Children.Add(new ScrollViewer { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 1, Margin = new Thickness(12, 0), Content = bodyHost });
        grid.Children.Add(new ScrollViewer { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 2, Content = compose });
        Content = grid;
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>A press on the message list outside any row clears the multi-selection.</summary>
    private void MailListSurface_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_messageList is null || DataContext is not MailViewModel vm || e.Source is not Visual source) return;
        if (!_messageList.IsVisualAncestorOf(source) || source.FindAncestorOfType<ListBoxItem>() is not null) return;
        vm.SelectedMessageIds.Clear();
    }

    /// <summary>Keeps the list's selected rows in step with the view model's selected ids.</summary>
    private void SelectedMessageIds_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_syncingSelection || _messageList?.SelectedItems is not { } selected || DataContext is not MailViewModel vm) return;
        // Only rows whose ids have left the collection are deselected; ids added on the view model
        // side select no rows here.
        foreach (var message in selected.OfType<MailMessage>().Where(m => !vm.SelectedMessageIds.Contains(m.Id)).ToList())
            selected.Remove(message);
    }

    private static TextBlock MailText(string key, double size) =>
        new() { FontSize = size, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, [!TextBlock.TextProperty] = new DynamicResourceExtension(key) };

    private static Button MailButton(string key) => new() { [!ContentControl.ContentProperty] = new DynamicResourceExtension(key) };
}
