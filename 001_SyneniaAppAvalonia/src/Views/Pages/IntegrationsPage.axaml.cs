/*
 * Builds the integrations settings page in code rather than markup: a vertical stack of cards for
 * Composio, Telegram and Slack, plus a dimmed placeholder card. Every card is assembled from the
 * same small factory helpers for headers, labels, descriptions, switches and buttons, so they
 * share one layout and style. Visible text comes from dynamic resource keys. Values, status,
 * commands and visibility come from bindings against the page's inherited DataContext, which must
 * expose the named properties and commands. The link buttons are the only controls wired to a
 * code-behind event, and each carries its target in Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.Services.Integrations.Telegram;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class IntegrationsPage : UserControl
{
    /// <summary>
    /// Replaces the page's Content with a single stretched stack. The order of the four factory
    /// calls is the top-to-bottom order of the cards, with 20 units of space between them.
    /// </summary>
    private void InitializeComponent()
    {
        Content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 20,
            Children =
            {
                CreateComposioCard(),
                CreateTelegramCard(),
                CreateSlackCard(),
                CreateMoreSoonCard(),
            },
        };
    }

    /// <summary>
    /// Composio card: header, enable switch, masked API key box, MCP URL box, action row, then a
    /// tools section. The key and URL boxes bind TwoWay, so edits are written back to
    /// ComposioApiKey and Composio.McpUrl. The tools section's IsVisible is bound to
    /// ComposioIsConnected. Its list takes its panel from BuildToolNamesPanel and builds one
    /// BuildToolNameItem control per tool name. The template ignores both lambda arguments because
    /// each generated item already gets its string as DataContext.
    /// </summary>
    private Border CreateComposioCard() => new Border
    {
        Classes = { "SyneniaCard" },
        Child = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                CreateCardHeader(MaterialIconKind.LinkVariant, "Composio", "Composio_Subtitle", "ComposioStatus"),
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSettingLabel("Composio_EnableLabel"),
                        CreateSettingDescription("Composio_EnableDesc"),
                        CreateEnableSwitch("Composio.Enabled"),
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSettingLabel("Composio_ApiKeyLabel"),
                        CreateSettingDescription("Composio_ApiKeyDesc"),
                        new TextBox
                        {
                            Classes = { "SyneniaTextBox" },
                            [!TextBox.TextProperty] = new Binding("ComposioApiKey") { Mode = BindingMode.TwoWay },
                            PasswordChar = '•',
                            Watermark = "composio_...",
                            Margin = new Thickness(0, 4, 0, 0),
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSettingLabel("Composio_McpUrlLabel"),
                        CreateSettingDescription("Composio_McpUrlDesc"),
                        new TextBox
                        {
                            Classes = { "SyneniaTextBox" },
                            [!TextBox.TextProperty] = new Binding("Composio.McpUrl") { Mode = BindingMode.TwoWay },
                            Margin = new Thickness(0, 4, 0, 0),
                        },
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        CreatePrimaryButton("Composio_TestConnect", "ConnectComposioCommand", "!ComposioIsBusy"),
                        CreateLinkButton("Composio_OpenDashboard", "https://app.composio.dev"),
                    },
                },
                new Border
                {
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 12, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("ComposioIsConnected"),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            CreateSettingLabel("Composio_ToolsHeader"),
                            CreateSettingDescription("Composio_ToolsDesc"),
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("ComposioToolNames"),
                                Margin = new Thickness(0, 6, 0, 0),
                                ItemsPanel = new FuncTemplate<Panel?>(BuildToolNamesPanel),
                                ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildToolNameItem()),
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Telegram card: same layout as Composio, with a masked bot token box and a default workspace
    /// folder box, followed by two sections that each have a top-only divider. The pairing section
    /// has no visibility binding of its own. It holds a ghost button bound to
    /// GenerateTelegramPairingCodeCommand and a badge with the code and its expiry label. The
    /// allowed-chats section binds IsVisible to TelegramAllowedChats.Count and renders each
    /// TelegramAllowedChat through BuildAllowedChatItem.
    /// </summary>
    private Border CreateTelegramCard() => new Border
    {
        Classes = { "SyneniaCard" },
        Child = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                CreateCardHeader(MaterialIconKind.Send, "Telegram", "Telegram_Subtitle", "TelegramStatus"),
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSettingLabel("Telegram_EnableLabel"),
                        CreateSettingDescription("Telegram_EnableDesc"),
                        CreateEnableSwitch("Telegram.Enabled"),
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSettingLabel("Telegram_BotTokenLabel"),
                        CreateSettingDescription("Telegram_BotTokenDesc"),
                        new TextBox
                        {
                            Classes = { "SyneniaTextBox" },
                            [!TextBox.TextProperty] = new Binding("TelegramBotToken") { Mode = BindingMode.TwoWay },
                            PasswordChar = '•',
                            Watermark = "123456:ABC-DEF…",
                            Margin = new Thickness(0, 4, 0, 0),
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSettingLabel("Telegram_DefaultWorkspaceLabel"),
                        CreateSettingDescription("Telegram_DefaultWorkspaceDesc"),
                        new TextBox
                        {
                            Classes = { "SyneniaTextBox" },
                            [!TextBox.TextProperty] = new Binding("Telegram.DefaultWorkspaceRoot") { Mode = BindingMode.TwoWay },
                            Watermark = "/Users/.../meinprojekt",
                            Margin = new Thickness(0, 4, 0, 0),
                        },
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        CreatePrimaryButton("Telegram_TestConnect", "ConnectTelegramCommand", "!TelegramIsBusy"),
                        CreateLinkButton("Telegram_OpenBotFather", "https://t.me/BotFather"),
                    },
                },
                new Border
                {
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 12, 0, 0),
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            CreateSettingLabel("Telegram_PairingHeader"),
                            new TextBlock
                            {
                                Classes = { "SettingDescription" },
                                [!TextBlock.TextProperty] = new DynamicResourceExtension("Telegram_PairingDesc"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 12,
                                Margin = new Thickness(0, 4, 0, 0),
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new Button
                                    {
                                        // Ghost style marks this as a secondary action. It has no
                                        // IsEnabled binding, so only the bound command's own
                                        // can-execute state can disable it.
                                        Classes = { "SyneniaGhost" },
                                        [!ContentControl.ContentProperty] = new DynamicResourceExtension("Telegram_GenerateCode"),
                                        [!Button.CommandProperty] = new Binding("GenerateTelegramPairingCodeCommand"),
                                    },
                                    new Border
                                    {
                                        Padding = new Thickness(10, 4, 10, 4),
                                        CornerRadius = new CornerRadius(6),
                                        [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceSubtle"),
                                        [!Visual.IsVisibleProperty] = new Binding("TelegramPairingCode")
                                        {
                                            Converter = StringConverters.IsNotNullOrEmpty,
                                        },
                                        Child = new StackPanel
                                        {
                                            Spacing = 2,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    // The enclosing badge is visible only when
                                                    // TelegramPairingCode is neither null nor empty, so
                                                    // the expiry label hides together with the code. The
                                                    // FontFamily string is a comma-separated fallback
                                                    // list: Avalonia tries each name in order and uses
                                                    // the first one installed, which gives a monospace
                                                    // face across platforms.
                                                    [!TextBlock.TextProperty] = new Binding("TelegramPairingCode"),
                                                    FontFamily = new FontFamily("ui-monospace, Menlo, Consolas, monospace"),
                                                    FontSize = 16,
                                                    FontWeight = FontWeight.SemiBold,
                                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary"),
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("TelegramPairingExpiresLabel"),
                                                    FontSize = 10,
                                                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                                },
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                },
                new Border
                {
                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderDefault"),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 12, 0, 0),
                    [!Visual.IsVisibleProperty] = new Binding("TelegramAllowedChats.Count"),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            CreateSettingLabel("Telegram_AllowedChatsHeader"),
                            CreateSettingDescription("Telegram_AllowedChatsDesc"),
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("TelegramAllowedChats"),
                                Margin = new Thickness(0, 6, 0, 0),
                                ItemTemplate = new FuncDataTemplate<TelegramAllowedChat>((_, _) => BuildAllowedChatItem()),
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Slack card has no enable switch and no link button. It shows a masked bot token box, a
    /// connect button disabled while SlackIsBusy is true, and a list of accounts. The list has no
    /// section wrapper or visibility binding, so an empty SlackAccounts simply renders no rows.
    /// Each IntegrationAccount is drawn by BuildSlackAccountItem.
    /// </summary>
    private Border CreateSlackCard() => new Border
    {
        Classes = { "SyneniaCard" },
        Child = new StackPanel
        {
            Spacing = 16,
            Children =
            {
                CreateCardHeader(MaterialIconKind.Slack, "Slack", "Slack_Subtitle", "SlackStatus"),
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        CreateSettingLabel("Slack_TokenLabel"),
                        CreateSettingDescription("Slack_TokenDesc"),
                        new TextBox
                        {
                            Classes = { "SyneniaTextBox" },
                            [!TextBox.TextProperty] = new Binding("SlackBotToken") { Mode = BindingMode.TwoWay },
                            PasswordChar = '•',
                            Watermark = "xoxb-…",
                            Margin = new Thickness(0, 4, 0, 0),
                        },
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        CreatePrimaryButton("Slack_Connect", "ConnectSlackCommand", "!SlackIsBusy"),
                    },
                },
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("SlackAccounts"),
                    ItemTemplate = new FuncDataTemplate<IntegrationAccount>((_, _) => BuildSlackAccountItem()),
                },
            },
        },
    };

    /// <summary>
    /// Placeholder card with no bindings at all. Opacity 0.7 applies to the whole card, including
    /// its text, so it appears muted next to the live integration cards.
    /// </summary>
    private static Border CreateMoreSoonCard() => new Border
    {
        Classes = { "SyneniaCard" },
        Opacity = 0.7,
        Child = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock
                {
                    // Title and body both resolve from resource keys and change with the loaded
                    // resources. Only the body wraps; a long title does not.
                    [!TextBlock.TextProperty] = new DynamicResourceExtension("Integrations_MoreSoon_Title"),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new DynamicResourceExtension("Integrations_MoreSoon_Body"),
                    FontSize = 11,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                    TextWrapping = TextWrapping.Wrap,
                },
            },
        },
    };

    /// <summary>
    /// Shared three-column header: icon tile, title with subtitle, and status pill. With
    /// Auto,*,Auto the icon and pill take their natural width and the middle column gets the
    /// remaining space, so a longer status narrows the title column. The title is a literal string,
    /// the subtitle a resource key, and the status a binding path. For example, the Composio card
    /// passes ComposioStatus, so its pill shows that property's text.
    /// </summary>
    private static Grid CreateCardHeader(MaterialIconKind icon, string title, string subtitleKey, string statusPath) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        Children =
        {
            new Border
            {
                // The 20 by 20 glyph sits centered in a fixed 36 by 36 tile, leaving 8 units on
                // each side: (36 - 20) / 2.
                [Grid.ColumnProperty] = 0,
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(8),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceSubtle"),
                Child = new MaterialIcon
                {
                    Kind = icon,
                    Width = 20,
                    Height = 20,
                    [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBlue"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
            new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Margin = new Thickness(12, 0, 0, 0),
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        // Product names are set directly instead of looked up, so they stay the
                        // same whatever resources are loaded.
                        Text = title,
                        FontSize = 15,
                        FontWeight = FontWeight.SemiBold,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary"),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new DynamicResourceExtension(subtitleKey),
                        FontSize = 11,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                    },
                },
            },
            new Border
            {
                [Grid.ColumnProperty] = 2,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 8, 3),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceSubtle"),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(statusPath),
                    FontSize = 11,
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextSecondary"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        },
    };

    /// <summary>
    /// The label and description helpers differ only in style class. Both resolve their text
    /// through a dynamic resource reference, so the text updates if the resource under that key is
    /// replaced at runtime.
    /// </summary>
    private static TextBlock CreateSettingLabel(string textKey) => new TextBlock
    {
        Classes = { "SettingLabel" },
        [!TextBlock.TextProperty] = new DynamicResourceExtension(textKey),
    };

    /// <summary>
    /// Used for each card's help text. The Telegram pairing description is built inline instead,
    /// because it also needs TextWrapping set.
    /// </summary>
    private static TextBlock CreateSettingDescription(string textKey) => new TextBlock
    {
        Classes = { "SettingDescription" },
        [!TextBlock.TextProperty] = new DynamicResourceExtension(textKey),
    };

    /// <summary>
    /// ToggleButton.IsChecked binds TwoWay by default in Avalonia, so toggling writes back to paths
    /// such as Composio.Enabled or Telegram.Enabled. The on and off captions use the same
    /// Composio_OnContent and Composio_OffContent keys for every switch.
    /// </summary>
    private static ToggleSwitch CreateEnableSwitch(string enabledPath) => new ToggleSwitch
    {
        [!ToggleButton.IsCheckedProperty] = new Binding(enabledPath),
        [!ToggleSwitch.OnContentProperty] = new DynamicResourceExtension("Composio_OnContent"),
        [!ToggleSwitch.OffContentProperty] = new DynamicResourceExtension("Composio_OffContent"),
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// The isEnabledPath may start with '!', which Avalonia's binding path syntax treats as boolean
    /// negation. Passing !ComposioIsBusy enables the button while ComposioIsBusy is false and
    /// disables it while it is true. The bound command's can-execute state can also disable the
    /// button independently.
    /// </summary>
    private static Button CreatePrimaryButton(string contentKey, string commandPath, string isEnabledPath) => new Button
    {
        Classes = { "SyneniaPrimary" },
        [!ContentControl.ContentProperty] = new DynamicResourceExtension(contentKey),
        [!Button.CommandProperty] = new Binding(commandPath),
        [!InputElement.IsEnabledProperty] = new Binding(isEnabledPath),
    };

    /// <summary>
    /// The only instance-level helper among the small factories, because it subscribes this page's
    /// OpenDashboard_Click handler. The URL is not used here beyond being stored in Tag. The one
    /// handler shared by both link buttons, Composio's and Telegram's, can reach it through the
    /// sender.
    /// </summary>
    private Button CreateLinkButton(string contentKey, string url)
    {
        var button = new Button
        {
            Classes = { "SyneniaGhost" },
            [!ContentControl.ContentProperty] = new DynamicResourceExtension(contentKey),
            Tag = url,
        };
        // Each call creates a fresh button, so each link button gets exactly one subscription.
        button.Click += OpenDashboard_Click;
        return button;
    }
}
