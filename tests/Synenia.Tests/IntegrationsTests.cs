/*
 * Tests the integrations page's Telegram, Slack and Composio connections against an
 * IntegrationsStubServer that answers from text files in a temp data folder. Start writes the
 * given files, starts the server on a free port, points the Telegram and Slack API URLs in
 * ConfigurationService at it, and returns the IntegrationsViewModel of the shared
 * MainWindowViewModel. Each test disposes the server through using. What the view model persisted
 * is read back through a new ConfigurationService.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IntegrationsStub;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Models.Integrations;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;

namespace Synenia.Tests;

public class IntegrationsTests
{
    private static (IntegrationsStubServer Server, string Data, IntegrationsPageViewModel Vm) Start(params (string File, string Text)[] files)
    {
        var data = Directory.CreateTempSubdirectory("integrations-").FullName;
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(data, file), text);
        // The free port comes from OllamaManagementTests.FreePort.
        var server = new IntegrationsStubServer(OllamaManagementTests.FreePort(), data);
        server.Start();
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        // Telegram gets the bare base URL, while Slack's gets an /api suffix.
        config.UpdateSetting("Telegram:ApiUrl", server.BaseUrl);
        config.UpdateSetting("Slack:ApiUrl", server.BaseUrl + "/api");
        return (server, data, HeadlessApp.Services.GetRequiredService<MainWindowViewModel>().IntegrationsViewModel);
    }

    [AvaloniaFact]
    public async Task Telegram_connect_shows_the_refusal_or_connected_with_a_pairing_code_that_pairs_the_chat_sending_it()
    {
        // The file lists one accepted token and its bot name, separated by a tab, so any other
        // token is refused.
        var (server, data, vm) = Start(("telegram-bots.txt", "123:ABC\tsyn_test_bot\n"));
        using var _ = server;
        vm.TelegramBotToken = "123:WRONG";
        await vm.ConnectTelegramCommand.ExecuteAsync(null);
        Assert.Equal("Error: Unauthorized", vm.TelegramStatus);
        // A refused token must leave no pairing code behind.
        Assert.Null(vm.TelegramPairingCode);

        vm.TelegramBotToken = "123:ABC";
        await vm.ConnectTelegramCommand.ExecuteAsync(null);
        Assert.Equal("Connected as @syn_test_bot", vm.TelegramStatus);
        var code = vm.TelegramPairingCode;
        // The pairing code must be six upper-case letters or digits.
        Assert.Matches("^[A-Z0-9]{6}$", code);
        // One message from chat 7 carries another code and one from chat 42 carries the real one,
        // so only chat 42 may be paired. The server writes its sent file once a reply goes out,
        // which is what the wait watches for.
        File.WriteAllText(Path.Combine(data, "telegram-messages.txt"), $"7\tStranger\t/start ABCDEF\n42\tTeam chat\t/start {code}\n");
        await SettingsTests.WaitForAsync(() => File.Exists(Path.Combine(data, "telegram-sent.txt")));
        Assert.Equal([42], vm.TelegramAllowedChats.Select(c => c.ChatId));
        // Pairing consumes the code, and the chat's title is saved in Telegram:AllowedChats.
        Assert.Null(vm.TelegramPairingCode);
        Assert.Contains("Team chat", new ConfigurationService().GetSetting("Telegram:AllowedChats"));

        vm.RemoveTelegramChatCommand.Execute(vm.TelegramAllowedChats[0]);
        // Removing the last chat saves an empty JSON array rather than dropping the setting.
        Assert.Equal("[]", new ConfigurationService().GetSetting("Telegram:AllowedChats"));
    }

    [AvaloniaFact]
    public async Task Slack_connect_adds_the_workspace_and_its_disconnect_button_removes_it()
    {
        var (server, _, vm) = Start(("slack-tokens.txt", "xoxb-good\tT01\tAcme\n"));
        using var _ = server;
        var page = new IntegrationsPage { DataContext = vm };
        var window = new Window { Content = page };
        // The window is shown so the page's disconnect button exists in the visual tree.
        window.Show();
        vm.SlackBotToken = "xoxb-bad";
        await vm.ConnectSlackCommand.ExecuteAsync(null);
        Assert.Equal("Error: invalid_auth", vm.SlackStatus);
        Assert.Empty(vm.SlackAccounts);

        vm.SlackBotToken = "xoxb-good";
        await vm.ConnectSlackCommand.ExecuteAsync(null);
        // The account holds the team id, the team name and the token from the file's matching
        // line.
        Assert.Equal([new IntegrationAccount("T01", "Acme", "xoxb-good")], vm.SlackAccounts);
        Dispatcher.UIThread.RunJobs();
        // The disconnect button is the only one whose CommandParameter is an IntegrationAccount.
        var disconnect = page.GetVisualDescendants().OfType<Button>().Single(b => b.CommandParameter is IntegrationAccount);
        disconnect.Command!.Execute(disconnect.CommandParameter);
        Assert.Empty(vm.SlackAccounts);
        Assert.Equal("[]", new ConfigurationService().GetSetting("Slack:Accounts"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Composio_test_connect_lists_the_tools_of_the_mcp_endpoint_for_a_valid_key_only()
    {
        var (server, _, vm) = Start(("composio-keys.txt", "ck_good\n"), ("composio-tools.txt", "NOTION_CREATE_PAGE\tCreate a page\nGMAIL_SEND_EMAIL\tSend mail\n"));
        using var _ = server;
        vm.Composio.McpUrl = server.BaseUrl + "/mcp";
        vm.ComposioApiKey = "ck_bad";
        await vm.ConnectComposioCommand.ExecuteAsync(null);
        Assert.False(vm.ComposioIsConnected);
        Assert.StartsWith("Error", vm.ComposioStatus);

        vm.ComposioApiKey = "ck_good";
        await vm.ConnectComposioCommand.ExecuteAsync(null);
        // The status is passed as the assertion message, so a failure shows why the connection was
        // refused.
        Assert.True(vm.ComposioIsConnected, vm.ComposioStatus);
        // Tool names come back sorted, not in the order the file lists them.
        Assert.Equal(["GMAIL_SEND_EMAIL", "NOTION_CREATE_PAGE"], vm.ComposioToolNames);
    }
}
