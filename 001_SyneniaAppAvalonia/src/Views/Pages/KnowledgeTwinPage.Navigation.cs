/*
 * Connects keyboard, double-tap, button and file drag-and-drop input on the knowledge twin page to
 * its view model, and builds list item templates in code rather than markup. The constructor
 * registers a tunneling key handler, so OnPageKeyDown sees navigation keys before focused children
 * do. It also enables drops, which send each existing file path to the view model's ingest method.
 * Handlers that need the view model cast DataContext to KnowledgeTwinPageViewModel and return when
 * it is another type. The static templates build correction rows and text chips whose brushes come
 * from dynamic resources, so they follow resource changes.
 */
#pragma warning disable CS0105
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using Synenia.App.Avalonia.ViewModels.Pages;
using Synenia.App.Avalonia.Views.Controls;

namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class KnowledgeTwinPage : UserControl
    {
        /// <summary>
        /// Icon shown on the delete button of every correction row that BuildCorrectionItem
        /// creates.
        /// </summary>
        private const MaterialIconKind DeleteCorrectionIconKind = MaterialIconKind.TrashCanOutline;

        /// <summary>
        /// Both lambda arguments are ignored, so each call builds a fresh visual; the item reaches
        /// it only through the DataContext bindings set inside BuildCorrectionItem.
        /// </summary>
        public static readonly IDataTemplate CorrectionItemTemplate =
            new FuncDataTemplate<object>((_, _) => BuildCorrectionItem());

        /// <summary>
        /// The accent and secondary panel templates share BuildChipsPanel, so chips in either list
        /// flow horizontally and wrap.
        /// </summary>
        internal static readonly ITemplate<Panel?> AccentChipsPanelTemplate =
            new FuncTemplate<Panel?>(BuildChipsPanel);

        /// <summary>
        /// The accent and secondary chip templates differ only in the resource key used for the
        /// text brush.
        /// </summary>
        internal static readonly IDataTemplate AccentChipTemplate =
            new FuncDataTemplate<object>((_, _) => BuildChip("AccentBlue"));

        internal static readonly ITemplate<Panel?> SecondaryChipsPanelTemplate =
            new FuncTemplate<Panel?>(BuildChipsPanel);

        internal static readonly IDataTemplate SecondaryChipTemplate =
            new FuncDataTemplate<object>((_, _) => BuildChip("TextSecondary"));

        public KnowledgeTwinPage()
        {
            InitializeComponent();

            // Tunnel routing runs OnPageKeyDown before the focused list or text box handles the
            // key. OnPageKeyDown then returns early while the search box has focus, so typing and
            // caret movement keep working there.
            AddHandler(KeyDownEvent, OnPageKeyDown, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
            DragDrop.SetAllowDrop(this, true);
            // OnDragOver marks file drags as copies, and OnDrop hands the dropped files to the
            // view model.
            AddHandler(DragDrop.DropEvent, (_, e) => OnDrop(e));
            AddHandler(DragDrop.DragOverEvent, (_, e) => OnDragOver(e));
        }

        /// <summary>
        /// Cached by OnFocusSearch on first use. If no control named SearchBox exists, the field
        /// stays null and ??= repeats the lookup on the next call.
        /// </summary>
        private TextBox? _searchBox;

        /// <summary>
        /// The event argument is nullable, so this can also run without a key event; Handled is set
        /// only when one is given.
        /// </summary>
        private void OnFocusSearch(object? sender, KeyEventArgs? e)
        {
            _searchBox ??= this.FindControl<TextBox>("SearchBox");
            _searchBox?.Focus();
            _searchBox?.SelectAll();
            if (e is not null) e.Handled = true;
        }

        private void OnSearchTextBoxKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter is consumed, and it runs the search; every other key reaches the text box
            // unchanged.
            if (e.Key == Key.Enter && DataContext is KnowledgeTwinPageViewModel vm)
            {
                vm.SearchCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is not KnowledgeTwinPageViewModel vm)
                return;

            // Fallback order: the selected row's own open-tab command, then the page-level
            // open-tab command, then OpenSelectedDetail. The event is marked handled whichever
            // branch runs.
            if (vm.SelectedRow?.OpenInKnowledgeTwinTabCommand.CanExecute(null) == true)
                vm.SelectedRow.OpenInKnowledgeTwinTabCommand.Execute(null);
            else if (vm.OpenKnowledgeTwinTabCommand.CanExecute(null))
                vm.OpenKnowledgeTwinTabCommand.Execute(null);
            else
                vm.OpenSelectedDetail();

            e.Handled = true;
        }

        private void OnPageKeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not KnowledgeTwinPageViewModel vm)
                return;

            // Looked up on every key press instead of using the _searchBox cache.
            var searchBox = this.FindControl<TextBox>("SearchBox");
            var searchFocused = searchBox?.IsFocused == true;
            var hasSelection = vm.HasSelection;
            // With the search box focused or nothing selected, no key is handled here, so arrows
            // and paging keys behave normally in the focused control.
            if (searchFocused || !hasSelection)
                return;

            // Starts true; only keys the page does not act on reset it. Left and Right therefore
            // stay handled even when neither of their branches runs.
            var handled = true;

            switch (e.Key)
            {
                case Key.Up:
                    // A delta of -1 moves up one row and +1 moves down, passed through
                    // MoveVerticalSelection.
                    MoveVerticalSelection(-1);
                    break;
                case Key.Down:
                    MoveVerticalSelection(1);
                    break;
                case Key.Left:
                    if (vm.HasExpandedBodyRegion)
                        vm.CollapseSelectedBody();
                    break;
                case Key.Right:
                    // Right first expands a collapsed body region; only when there is none, and
                    // the selection has triples, does it open the detail tab, without a CanExecute
                    // check.
                    if (vm.HasCollapsedBodyRegion)
                        vm.ExpandSelectedBody();
                    else if (vm.SelectedTriples.Count > 0)
                    {
                        vm.SelectedDetail?.OpenInKnowledgeTwinDetailTabCommand.Execute(null);
                    }
                    break;
                case Key.PageUp:
                    vm.PageUp();
                    break;
                case Key.PageDown:
                    vm.PageDown();
                    break;
                case Key.Home:
                    // Home and End act only with Ctrl held; without it they stay unhandled and
                    // reach other controls.
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
                        vm.SelectFirstRow();
                    else
                        handled = false;
                    break;
                case Key.End:
                    if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
                        vm.SelectLastRow();
                    else
                        handled = false;
                    break;
                default:
                    handled = false;
                    break;
            }

            if (handled)
                e.Handled = true;
        }

        private void OnCopyPageKeyClick(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (DataContext is KnowledgeTwinPageViewModel vm)
            {
                vm.CopyPageKey();
            }
        }


        private void OnDrop(DragEventArgs e)
        {
            // TryGetFiles gives null when the drag carries no files; the event is then left
            // unhandled.
            var files = e.DataTransfer.TryGetFiles();
            if (files != null)
            {
                foreach (var file in files)
                {
                    var path = file.Path.LocalPath;
                    // Entries that are not existing files are skipped. Each ingest task is started
                    // and discarded, so the loop never waits for one file to finish before
                    // starting the next.
                    if (System.IO.File.Exists(path))
                    {
                        // Without the expected view model, a completed task makes the drop a
                        // no-op.
                        _ = DataContext is KnowledgeTwinPageViewModel vm
                            ? vm.IngestFileAsync(path)
                            : System.Threading.Tasks.Task.CompletedTask;
                    }
                }
                // Set whenever a file list was present, even if none of its entries existed.
                e.Handled = true;
            }
        }

        private void OnDragOver(DragEventArgs e)
        {
            if (e.DataTransfer.TryGetFiles() != null)
            {
                // Non-file drags keep their default effect.
                e.DragEffects = DragDropEffects.Copy;
            }
        }

        private void MoveVerticalSelection(int delta)
        {
            if (DataContext is not KnowledgeTwinPageViewModel vm)
                return;

            // The same delta is both the CanExecute argument and the command parameter.
            if (vm.MoveSelectionCommand.CanExecute(delta))
                vm.MoveSelectionCommand.Execute(delta);
        }

        private void OpenSelectedInSelectedTab(object? sender, KeyEventArgs? e)
        {
            if (DataContext is not KnowledgeTwinPageViewModel vm)
                return;

            if (vm.OpenKnowledgeTwinDetailInSelectedTabCommand.CanExecute(null))
                vm.OpenKnowledgeTwinDetailInSelectedTabCommand.Execute(null);

            // Handled is set even when the command cannot run, so the shortcut does not fall
            // through to other handlers.
            if (e is not null)
                e.Handled = true;
        }

        private void OpenSelectedInNewTab(object? sender, KeyEventArgs? e)
        {
            if (DataContext is KnowledgeTwinPageViewModel vm)
            {
                if (vm.OpenKnowledgeTwinDetailInNewTabCommand.CanExecute(null))
                    vm.OpenKnowledgeTwinDetailInNewTabCommand.Execute(null);

            }

            if (e is not null)
                e.Handled = true;
        }

        /// <summary>
        /// The row comes from the clicked button's Tag; the view model check only guards against a
        /// foreign DataContext.
        /// </summary>
        private void OpenSelectedQuadInTab(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            if (DataContext is not KnowledgeTwinPageViewModel || sender is not Button { Tag: KnowledgeTwinQuadRowViewModel row })
                return;

            // Quoted rows open their quoted episode if present, otherwise their quoted entity.
            // Record rows open themselves. Any other case opens nothing, but the click is still
            // marked handled.
            switch (row.ResultType)
            {
                case SelectSparqlRowType.Quoted when row.QuotedEpisode is not null:
                    row.QuotedEpisode.OpenInKnowledgeTwinDetailTabCommand.Execute(null);
                    break;
                case SelectSparqlRowType.Quoted when row.QuotedEntity is not null:
                    row.QuotedEntity.OpenInKnowledgeTwinDetailTabCommand.Execute(null);
                    break;
                case SelectSparqlRowType.Record:
                    row.OpenInKnowledgeTwinDetailTabCommand.Execute(null);
                    break;
            }
            e.Handled = true;
        }

        private static Control BuildCorrectionItem()
        {
            var border = new Border
            {
                Padding = new Thickness(10, 10, 10, 10),
                Margin = new Thickness(0, 4, 0, 0),
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(6, 6, 6, 6)
            };
            // Dynamic resource bindings resolve the brush by key, so the row follows later changes
            // to that resource.
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ContentBackground"));
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderDefault"));

            // Column layout: a fixed 120-pixel field label, a star column for the wrapping text,
            // and an auto-sized column for the delete button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                }
            };
            border.Child = grid;

            var targetField = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(targetField, 0);
            targetField.Bind(TextBlock.TextProperty, new Binding("TargetField"));
            targetField.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
            grid.Children.Add(targetField);

            var correctionText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 0, 8, 0)
            };
            Grid.SetColumn(correctionText, 1);
            correctionText.Bind(TextBlock.TextProperty, new Binding("CorrectionText"));
            grid.Children.Add(correctionText);

            var deleteButton = new Button
            {
                Width = 28,
                Height = 28,
                Padding = new Thickness(0, 0, 0, 0)
            };
            deleteButton.Classes.Add("SyneniaGhost");
            Grid.SetColumn(deleteButton, 2);
            // The row's DataContext is the correction item itself, so the command is taken from
            // the DataContext of the nearest ancestor ItemsControl.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteCorrectionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // A pathless binding passes the correction item as the command parameter, telling the
            // command which entry to delete.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());

            var deleteIcon = new MaterialIcon
            {
                Kind = DeleteCorrectionIconKind,
                Width = 14,
                Height = 14
            };
            // The icon brush is bound separately from the button so it uses the TextMuted
            // resource.
            deleteIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            deleteButton.Content = deleteIcon;
            grid.Children.Add(deleteButton);

            return border;
        }

        private static Panel BuildChipsPanel()
        {
            // A new panel is returned on every call because a panel can belong to only one items
            // host.
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }

        private static Control BuildChip(string foregroundResourceKey)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(10, 10, 10, 10),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 6)
            };
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ContentBackground"));

            var text = new TextBlock { FontSize = 11 };
            // A pathless binding shows the item itself as the chip text.
            text.Bind(TextBlock.TextProperty, new Binding());
            // The key comes from the calling template, either AccentBlue or TextSecondary.
            text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension(foregroundResourceKey));
            border.Child = text;

            return border;
        }

    }
}
