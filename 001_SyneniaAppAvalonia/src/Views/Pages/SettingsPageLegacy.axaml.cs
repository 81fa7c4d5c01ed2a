/*
 * Builds, in code, the visual tree for one account row in a settings list. Every value in it comes
 * from bindings to the row's DataContext or from resource lookups. BuildAccountItem stacks three
 * parts: a header grid with the avatar, name, e-mail, an active switch and two action buttons; a
 * sync-progress panel; and a last-result panel. The sync and result panels switch on IsSyncing, so
 * only one is visible at a time. CreateAccountAction sends button commands to the window's view
 * model with the row's Id. BindResource keeps brushes and tooltip text tied to resource keys, so
 * they follow later changes instead of being read once.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Synenia.App.Avalonia.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;
using System;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SettingsPageLegacy : UserControl
{
    public SettingsPageLegacy()
    {
        // Loads the page's markup through AvaloniaXamlLoader; it must run before anything declared
        // in that markup is used.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Returns a new, unparented tree on each call and holds no data itself. The caller must place
    /// it where its DataContext exposes the bound members: Initials, DisplayLabel, Email,
    /// IsPrimary, IsActive, IsSyncing, Id and the sync fields. Otherwise those bindings stay empty.
    /// </summary>
    internal static Control BuildAccountItem()
    {
        var item = new Border
        {
            Margin = new Thickness(0, 2, 0, 2),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(8)
        };
        BindResource(item, Border.BackgroundProperty, "SidebarHoverItem");

        var content = new StackPanel { Spacing = 8 };
        // The vertical StackPanel with Spacing 8 holds the header, sync panel and result panel in
        // that order.
        item.Child = content;

        // Account header: avatar, name and e-mail, then the account actions
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("36,*,Auto,Auto,Auto") };
        content.Children.Add(header);

        var avatar = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A SolidColorBrush is not a control and inherits no DataContext. Its binding therefore
        // names the avatar Border as the source and reads DataContext.AvatarColor through it.
        var avatarBrush = new SolidColorBrush();
        avatarBrush.Bind(SolidColorBrush.ColorProperty, new Binding("DataContext.AvatarColor") { Source = avatar });
        avatar.Background = avatarBrush;
        var initials = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        header.Children.Add(avatar);

        var identity = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(identity, 1);
        header.Children.Add(identity);

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        identity.Children.Add(nameRow);

        var displayLabel = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        displayLabel.Bind(TextBlock.TextProperty, new Binding("DisplayLabel"));
        BindResource(displayLabel, TextBlock.ForegroundProperty, "TextPrimary");
        nameRow.Children.Add(displayLabel);

        var primaryIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Star,
            Width = 14,
            Height = 14,
            Foreground = new ImmutableSolidColorBrush(0xFFEAB308)
        };
        // The star appears next to the name only while IsPrimary is true.
        primaryIcon.Bind(Visual.IsVisibleProperty, new Binding("IsPrimary"));
        nameRow.Children.Add(primaryIcon);

        var email = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        email.Bind(TextBlock.TextProperty, new Binding("Email"));
        BindResource(email, TextBlock.ForegroundProperty, "TextMuted");
        identity.Children.Add(email);

        var activeSwitch = new ToggleSwitch
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(activeSwitch, 2);
        // ToggleSwitch.IsChecked binds two-way by default, so flipping the switch writes the new
        // state back to the row's IsActive.
        activeSwitch.Bind(ToggleSwitch.IsCheckedProperty, new Binding("IsActive"));
        BindResource(activeSwitch, ToolTip.TipProperty, "Settings_AccountActiveTooltip");
        header.Children.Add(activeSwitch);

        // The star-shaped action runs SwitchAccountCommand, and its tooltip key names setting the
        // primary account.
        var primaryButton = CreateAccountAction("SwitchAccountCommand", "Settings_SetPrimaryAccountTooltip", MaterialIconKind.Star, "TextMuted");
        Grid.SetColumn(primaryButton, 3);
        header.Children.Add(primaryButton);

        var removeButton = CreateAccountAction("RemoveAccountCommand", "Settings_RemoveAccountTooltip", MaterialIconKind.Close, "DangerRed");
        Grid.SetColumn(removeButton, 4);
        header.Children.Add(removeButton);

        // Sync progress, shown while the account is syncing
        var syncPanel = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(36, 0, 0, 0)
        };
        syncPanel.Bind(Visual.IsVisibleProperty, new Binding("IsSyncing"));
        BindResource(syncPanel, Border.BackgroundProperty, "ContentBackground");
        content.Children.Add(syncPanel);

        var syncContent = new StackPanel { Spacing = 6 };
        syncPanel.Child = syncContent;

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        syncContent.Children.Add(statusRow);

        var syncIcon = new MaterialIcon
        {
            Kind = MaterialIconKind.Sync,
            Width = 14,
            Height = 14
        };
        BindResource(syncIcon, TemplatedControl.ForegroundProperty, "AccentBlue");
        // The style is added to the icon's own Styles, so its selector matches the icon itself.
        // Its animation sets RotateTransform.AngleProperty from 0 to 360 over each 1.5-second
        // cycle and repeats without end.
        var spin = new Style(x => x.OfType<MaterialIcon>());
        spin.Animations.Add(new Animation
        {
            Duration = TimeSpan.FromSeconds(1.5),
            IterationCount = IterationCount.Infinite,
            Children =
            {
                new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
                new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } }
            }
        });
        syncIcon.Styles.Add(spin);
        statusRow.Children.Add(syncIcon);

        var statusText = new TextBlock { FontSize = 12, FontWeight = FontWeight.Medium };
        statusText.Bind(TextBlock.TextProperty, new Binding("SyncStatusText"));
        BindResource(statusText, TextBlock.ForegroundProperty, "AccentBlue");
        statusRow.Children.Add(statusText);

        // With Minimum 0 and Maximum 100, SyncProgressPercent is read as a percentage. A value of
        // 45 fills just under half the bar, and values outside the range are clamped by the
        // control.
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4 };
        progress.Bind(ProgressBar.ValueProperty, new Binding("SyncProgressPercent"));
        BindResource(progress, TemplatedControl.ForegroundProperty, "AccentBlue");
        syncContent.Children.Add(progress);

        var fileRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        syncContent.Children.Add(fileRow);

        var currentFile = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        currentFile.Bind(TextBlock.TextProperty, new Binding("CurrentFileName"));
        BindResource(currentFile, TextBlock.ForegroundProperty, "TextMuted");
        fileRow.Children.Add(currentFile);

        var fileCount = new TextBlock { FontSize = 11 };
        Grid.SetColumn(fileCount, 1);
        BindResource(fileCount, TextBlock.ForegroundProperty, "TextSecondary");
        // The two values are joined through the format string. For example, FilesProcessed 12 and
        // FilesTotal 40 display as "12/40".
        fileCount.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0}/{1}",
            Bindings =
            {
                new Binding("FilesProcessed"),
                new Binding("FilesTotal")
            }
        });
        fileRow.Children.Add(fileCount);

        // Last sync result, shown when the account is not syncing
        var resultPanel = new StackPanel
        {
            Margin = new Thickness(44, 0, 0, 0),
            Spacing = 2
        };
        // The leading "!" negates IsSyncing, so this panel and the sync panel are never visible
        // together.
        resultPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsSyncing"));
        content.Children.Add(resultPanel);

        var resultRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The row hides when LastSyncResult is null or empty. The result panel can then be visible
        // while showing nothing.
        resultRow.Bind(Visual.IsVisibleProperty, new Binding("LastSyncResult") { Converter = StringConverters.IsNotNullOrEmpty });
        resultPanel.Children.Add(resultRow);

        resultRow.Children.Add(new MaterialIcon
        {
            Kind = MaterialIconKind.CheckCircle,
            Width = 12,
            Height = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF22C55E)
        });

        var resultText = new TextBlock { FontSize = 11 };
        resultText.Bind(TextBlock.TextProperty, new Binding("LastSyncResult"));
        BindResource(resultText, TextBlock.ForegroundProperty, "TextMuted");
        resultRow.Children.Add(resultText);

        return item;
    }

    /// <summary>
    /// Builds a small ghost-styled icon button. The command name, tooltip key, icon and icon brush
    /// key come from the caller, so both header actions share one layout.
    /// </summary>
    private static Button CreateAccountAction(string commandName, string tooltipKey, MaterialIconKind iconKind, string iconBrushKey)
    {
        var button = new Button
        {
            Padding = new Thickness(6),
            Margin = new Thickness(2, 0, 2, 0)
        };
        button.Classes.Add("SyneniaGhost");
        // The commands live on the window's view model, not on the account row. The path climbs to
        // the enclosing Window, casts its DataContext and picks the named command. TypeResolver
        // supplies MainWindowViewModel for the vm: prefix, because a binding built in code has no
        // XAML namespace mapping to resolve it.
        button.Bind(Button.CommandProperty, new Binding("$parent[Window].((vm:MainWindowViewModel)DataContext)." + commandName)
        {
            TypeResolver = (_, _) => typeof(MainWindowViewModel)
        });
        // The row's Id is passed as the command parameter, so the shared window command knows
        // which account to act on.
        button.Bind(Button.CommandParameterProperty, new Binding("Id"));
        BindResource(button, ToolTip.TipProperty, tooltipKey);

        var icon = new MaterialIcon { Kind = iconKind, Width = 16, Height = 16 };
        BindResource(icon, TemplatedControl.ForegroundProperty, iconBrushKey);
        button.Content = icon;
        return button;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // GetResourceObservable looks up the key from the control's place in the tree and pushes a
        // new value whenever the resource changes, for example on a theme switch. The bound
        // property follows those updates.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
