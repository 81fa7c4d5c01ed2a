/*
 * Builds, in code, the card that shows one network drive entry: a bordered grid with an icon, the
 * name and path, action buttons, sync state and modes, and index counts. BuildDriveCard binds the
 * texts and the sync dots to properties of the card's DataContext, which is expected to be the
 * drive item. CreateActionButton binds each button to a command on the DataContext of the nearest
 * enclosing ItemsControl and passes the drive item as the parameter. Brushes taken from dynamic
 * resources follow theme changes without the card being rebuilt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;
using System;
using System.Net.Sockets;

namespace Synenia.App.Avalonia.Views.Pages
{
    public partial class NetworkDrivesPage : UserControl
    {
        /// <summary>
        /// Each call returns a fresh control tree that holds no data of its own; values appear only
        /// once a drive item becomes its DataContext, and the buttons work only while the card sits
        /// inside an ItemsControl.
        /// </summary>
        private static Control BuildDriveCard()
        {
            var card = new Border { Margin = new Thickness(0, 0, 0, 4) };
            card.Classes.Add("SyneniaCard");

            // Column 0 (Auto) holds the icon, column 1 (*) takes the remaining width for the
            // texts, and column 2 (Auto) holds the buttons; all three rows size to their content.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto")
            };
            card.Child = grid;

            // Drive icon on the left, spanning all rows
            var driveIcon = new MaterialIcon
            {
                Kind = MaterialIconKind.FolderNetwork,
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 16, 0)
            };
            Grid.SetColumn(driveIcon, 0);
            // Spanning all three rows keeps the icon beside the title, status and statistics rows
            // alike.
            Grid.SetRowSpan(driveIcon, 3);
            // The resource key is resolved from the control's place in the tree and re-resolved
            // when the resource changes, so the icon follows the active theme.
            driveIcon.Bind(MaterialIcon.ForegroundProperty, new DynamicResourceExtension("AccentBlue"));
            grid.Children.Add(driveIcon);

            // Name and path
            var titlePanel = new StackPanel { Spacing = 2 };
            Grid.SetColumn(titlePanel, 1);
            Grid.SetRow(titlePanel, 0);
            grid.Children.Add(titlePanel);

            var nameText = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold };
            nameText.Bind(TextBlock.TextProperty, new Binding("ConnectionName"));
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary"));
            titlePanel.Children.Add(nameText);

            // Ellipsis trimming keeps a long path inside the star column instead of letting it
            // crowd out the action buttons.
            var pathText = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            pathText.Bind(TextBlock.TextProperty, new Binding("DrivePath"));
            pathText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            titlePanel.Children.Add(pathText);

            // Actions
            var actionPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(actionPanel, 2);
            Grid.SetRow(actionPanel, 0);
            grid.Children.Add(actionPanel);

            // Passing null keeps the default icon foreground; of the three buttons, only the
            // delete button gets its own brush.
            actionPanel.Children.Add(CreateActionButton("Common_Edit", "ShowEditDialogCommand", MaterialIconKind.Pencil, null));
            actionPanel.Children.Add(CreateActionButton("NetDrive_StartSync", "StartSyncCommand", MaterialIconKind.Sync, null));
            actionPanel.Children.Add(CreateActionButton("Common_Delete", "RemoveDriveCommand", MaterialIconKind.Delete,
                new ImmutableSolidColorBrush(0xFFE53935)));

            // Sync state and modes
            var statusRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetColumn(statusRow, 1);
            // Spanning columns 1 and 2 lets the status row also use the width below the action
            // buttons.
            Grid.SetColumnSpan(statusRow, 2);
            Grid.SetRow(statusRow, 1);
            grid.Children.Add(statusRow);

            var syncPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            statusRow.Children.Add(syncPanel);

            var syncOnDot = new MaterialIcon
            {
                Kind = MaterialIconKind.Circle,
                Width = 10,
                Height = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF4CAF50),
                VerticalAlignment = VerticalAlignment.Center
            };
            // This dot and the next have opposite visibility bindings, so exactly one of them
            // shows for a boolean SyncEnabled; the "!" prefix in the binding path negates the
            // value.
            syncOnDot.Bind(MaterialIcon.IsVisibleProperty, new Binding("SyncEnabled"));
            syncPanel.Children.Add(syncOnDot);

            var syncOffDot = new MaterialIcon
            {
                Kind = MaterialIconKind.Circle,
                Width = 10,
                Height = 10,
                Foreground = new ImmutableSolidColorBrush(0xFF9E9E9E),
                VerticalAlignment = VerticalAlignment.Center
            };
            syncOffDot.Bind(MaterialIcon.IsVisibleProperty, new Binding("!SyncEnabled"));
            syncPanel.Children.Add(syncOffDot);

            var syncStatusText = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            // The fallback text appears while the binding cannot resolve, for example before a
            // DataContext is set.
            syncStatusText.Bind(TextBlock.TextProperty, new Binding("DisplaySyncStatus") { FallbackValue = "Unbekannt" });
            syncStatusText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            syncPanel.Children.Add(syncStatusText);

            var modeText = new TextBlock { FontSize = 12 };
            modeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));
            // StringFormat merges both bound values into one line; values A and B give "Modus: A /
            // B".
            modeText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "Modus: {0} / {1}",
                Bindings = { new Binding("ProcessingMode"), new Binding("EmbeddingMode") }
            });
            statusRow.Children.Add(modeText);

            // Index statistics
            var statsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                Margin = new Thickness(0, 4, 0, 0)
            };
            Grid.SetColumn(statsRow, 1);
            Grid.SetColumnSpan(statsRow, 2);
            Grid.SetRow(statsRow, 2);
            grid.Children.Add(statsRow);

            var filesText = new TextBlock { FontSize = 12 };
            filesText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            // A MultiBinding with a single child lets StringFormat build the whole phrase; a count
            // of 120 gives "120 Dateien indexiert".
            filesText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} Dateien indexiert",
                Bindings = { new Binding("TotalFilesIndexed") }
            });
            statsRow.Children.Add(filesText);

            var foldersText = new TextBlock { FontSize = 12 };
            foldersText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
            foldersText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} Ordner",
                Bindings = { new Binding("TotalFoldersIndexed") }
            });
            statsRow.Children.Add(foldersText);

            return card;
        }

        /// <summary>
        /// Builds an icon-only button whose tooltip comes from the resource key and whose command
        /// is looked up by name.
        /// </summary>
        private static Button CreateActionButton(string toolTipKey, string commandName, MaterialIconKind iconKind, IBrush? iconBrush)
        {
            var button = new Button { Padding = new Thickness(6) };
            button.Classes.Add("SyneniaSecondary");
            button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(toolTipKey));
            // The card's own DataContext is the drive item, so the command is read from the
            // ItemsControl's DataContext; "StartSyncCommand", for example, becomes the path
            // DataContext.StartSyncCommand, and it resolves only once the card is placed under an
            // ItemsControl.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty Binding yields the button's own DataContext, the drive item, so a command
            // shared by all cards knows which drive to act on.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new MaterialIcon { Kind = iconKind, Width = 16, Height = 16 };
            // With a null brush the icon keeps the foreground it gets from its styles.
            if (iconBrush != null)
            {
                icon.Foreground = iconBrush;
            }
            button.Content = icon;

            return button;
        }
    }
}
