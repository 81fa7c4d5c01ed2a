/*
 * Code-behind for the knowledge twin page. It lets the user pick a docs folder, export a bundle
 * and open it, and record thumbs-up or thumbs-down feedback per document, passing each action to
 * the page view model. It also builds entry cards and item lines in code and exposes them as data
 * templates. When the view model's Entries collection changes, the theory picker is refreshed on
 * the UI thread. DetachForWindowClosing removes that subscription when the window closes.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Synenia.App.Avalonia.ViewModels.Pages;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class KnowledgeTwinPage : UserControl
{
    /// <summary>
    /// View model whose Entries.CollectionChanged is hooked to OnEntriesChanged;
    /// DetachForWindowClosing unhooks it and clears this field, and does nothing if it is already
    /// null.
    /// </summary>
    private KnowledgeTwinPageViewModel? _boundVm;

    /// <summary>
    /// FuncDataTemplate&lt;object&gt; matches any item. The lambda ignores the item and builds a
    /// fresh control tree each time, and the bindings inside resolve against the item as
    /// DataContext.
    /// </summary>
    public static IDataTemplate EntryCardTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildEntryCard());

    internal static IDataTemplate PrimaryItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildItemLine("TextPrimary"));

    internal static IDataTemplate AlternatePrimaryItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildItemLine("TextPrimary"));

    /// <summary>
    /// Same item line as the primary templates, but drawn with the TextSecondary brush instead of
    /// TextPrimary.
    /// </summary>
    internal static IDataTemplate SecondaryItemTemplate { get; } =
        new FuncDataTemplate<object>((_, _) => BuildItemLine("TextSecondary"));

    public void DetachForWindowClosing()
    {
        if (_boundVm != null)
        {
            _boundVm.Entries.CollectionChanged -= OnEntriesChanged;
            _boundVm = null;
        }
    }

    private async Task PromptForFolderAsync()
    {
        if (DataContext is not KnowledgeTwinPageViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        // Cancelling the picker yields an empty list, so first and path become null and the folder
        // path stays unchanged.
        var picked = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Pick Knowledge Docs folder",
            AllowMultiple = false
        });
        var first = picked.Count > 0 ? picked[0] : null;
        var path = first?.Path?.LocalPath;
        // Only a non-blank local path replaces KnowledgeFolderPath; any other result leaves the
        // current folder in place.
        if (!string.IsNullOrWhiteSpace(path))
        {
            vm.KnowledgeFolderPath = path;
        }
    }

    private async void OnImportClicked(object? sender, RoutedEventArgs e)
    {
        await PromptForFolderAsync();
    }

    private async void OnExportBundleClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not KnowledgeTwinPageViewModel vm) return;
        // A null result from the export means nothing is launched; otherwise the exported file is
        // opened with the system's default handler.
        var path = await vm.ExportBundleAsync();
        if (path == null) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        await topLevel.Launcher.LaunchFileInfoAsync(new FileInfo(path));
    }

    private async void OnPickFolderClicked(object? sender, RoutedEventArgs e)
    {
        await PromptForFolderAsync();
    }

    private void OnFeedbackYesClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not KnowledgeTwinPageViewModel vm) return;
        if (sender is not Button button) return;
        // Each feedback button carries its document path in Tag; a button without a string Tag
        // records nothing.
        if (button.Tag is not string path) return;
        vm.RecordFeedback(path, "up");
    }

    private void OnFeedbackNoClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not KnowledgeTwinPageViewModel vm) return;
        if (sender is not Button button) return;
        if (button.Tag is not string path) return;
        vm.RecordFeedback(path, "down");
    }

    private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // InvokeAsync moves the refresh onto the UI thread, so a change raised on any thread
        // updates the picker there.
        _ = global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Clearing ItemsSource before reassigning the same collection makes the picker rebuild
            // its items instead of keeping the old binding.
            TheoryPicker.ItemsSource = null;
            TheoryPicker.ItemsSource = (DataContext as KnowledgeTwinPageViewModel)?.Entries;
            // A non-empty list selects its first entry; on an empty list the selection is left as
            // it is.
            if ((DataContext as KnowledgeTwinPageViewModel)?.Entries.Count > 0)
            {
                TheoryPicker.SelectedIndex = 0;
            }
        });
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable keeps the property in step with the resource, so a
        // theme or resource change restyles the control without rebuilding it.
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static Control BuildEntryCard()
    {
        var card = new Border
        {
            Padding = new Thickness(10),
            Margin = new Thickness(0, 4, 0, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        BindResource(card, Border.BackgroundProperty, "ContentBackground");
        BindResource(card, Border.BorderBrushProperty, "BorderDefault");

        var content = new StackPanel { Spacing = 4 };
        card.Child = content;

        // The title takes the remaining width in column 0, and the Category and Impact badges size
        // to their text in columns 1 and 2.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        content.Children.Add(header);

        var title = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        header.Children.Add(BuildBadge("Category", "TextSecondary", 1));
        header.Children.Add(BuildBadge("Impact", "AccentRed", 2));

        var rationale = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        rationale.Bind(TextBlock.TextProperty, new Binding("Rationale"));
        BindResource(rationale, TextBlock.ForegroundProperty, "TextSecondary");
        content.Children.Add(rationale);

        var nextStep = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        nextStep.Bind(TextBlock.TextProperty, new Binding("NextStep"));
        BindResource(nextStep, TextBlock.ForegroundProperty, "AccentBlue");
        content.Children.Add(nextStep);

        return card;
    }

    private static Control BuildBadge(string path, string foregroundKey, int column)
    {
        var badge = new Border
        {
            Margin = new Thickness(6, 0, 0, 0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1, 6, 1)
        };
        Grid.SetColumn(badge, column);
        BindResource(badge, Border.BackgroundProperty, "SurfaceSubtle");

        var text = new TextBlock { FontSize = 10 };
        // The path is read from the item's DataContext, for example "Category" or "Impact".
        text.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        badge.Child = text;

        return badge;
    }

    private static Control BuildItemLine(string foregroundKey)
    {
        var line = new TextBlock { FontSize = 11 };
        // A binding with no path targets the DataContext itself, so the line shows the item as its
        // text.
        line.Bind(TextBlock.TextProperty, new Binding());
        BindResource(line, TextBlock.ForegroundProperty, foregroundKey);
        return line;
    }
}
