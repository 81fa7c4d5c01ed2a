// Stand-in for the third-party services of the Integrations page: a Composio MCP endpoint (POST /mcp, x-api-key),
// the Telegram Bot API (/bot<token>/getMe, getUpdates, sendMessage) and the Slack Web API (POST /api/auth.test).
// Usage: dotnet run --project stubs/IntegrationsStub -- <port> [data folder]
// Data folder (tab-separated text files, see IntegrationsStubServer): composio-keys.txt, composio-tools.txt,
// telegram-bots.txt, telegram-messages.txt (incoming chat messages), slack-tokens.txt; sent Telegram messages go to telegram-sent.txt.
using IntegrationsStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 11600;
using var server = new IntegrationsStubServer(port, args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data"));
server.Start();
Console.WriteLine($"Integrations stand-in listening on {server.BaseUrl}, data from {server.DataDir}");
await Task.Delay(Timeout.Infinite);
