// Stand-in for Composio (MCP over streamable HTTP), the Telegram Bot API and the Slack Web API, answering from its data folder.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using static Stubs.StubHttp;

namespace IntegrationsStub;

/// <summary>
/// Serves on 127.0.0.1, reading tab-separated files in the data folder on every call:
/// composio-keys.txt (accepted API keys), composio-tools.txt (name, description),
/// telegram-bots.txt (token, bot username), telegram-messages.txt (chat id, chat title, text: the messages users sent the bot),
/// slack-tokens.txt (token, team id, team name). Telegram sendMessage appends (chat id, text) to telegram-sent.txt.
/// </summary>
public sealed class IntegrationsStubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public IntegrationsStubServer(int port, string dataDir)
    {
        Port = port;
        DataDir = Path.GetFullPath(dataDir);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    public string DataDir { get; }

    /// <summary>The address for the app's base-address settings (Composio MCP URL is BaseUrl + "/mcp").</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public void Start()
    {
        Directory.CreateDirectory(DataDir);
        Serve(_listener, HandleAsync);
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        try
        {
            var body = ctx.Request.HasEntityBody ? JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()) : null;
            if (path == "/mcp") await ComposioAsync(ctx, body);
            else if (path.StartsWith("/bot")) await TelegramAsync(ctx, path[4..], body);
            else if (path == "/api/auth.test") await SlackAuthTestAsync(ctx);
            else await WriteJsonAsync(ctx, new JsonObject { ["error"] = $"unknown route {path}" }, 404);
        }
        catch (Exception ex)
        {
            try { await WriteJsonAsync(ctx, new JsonObject { ["error"] = ex.Message }, 500); } catch (Exception) { }
        }
    }

    /// <summary>MCP JSON-RPC over plain JSON responses: initialize, notifications, ping and tools/list; other methods get "method not found".</summary>
    private async Task ComposioAsync(HttpListenerContext ctx, JsonNode? request)
    {
        if (ctx.Request.HttpMethod != "POST") { await WriteJsonAsync(ctx, null, 405); return; }
        if (!Rows("composio-keys.txt").Any(r => r[0] == ctx.Request.Headers["x-api-key"]))
        {
            await WriteJsonAsync(ctx, new JsonObject { ["error"] = "invalid API key" }, 401);
            return;
        }
        var method = request?["method"]?.GetValue<string>() ?? "";
        if (request?["id"] is null) { await WriteJsonAsync(ctx, null, 202); return; }
        // Only initialize, tools/list and ping are answered, so tools/call gets the -32601 error:
        // tools can be listed here but not run, unlike an MCP server that declares the tools
        // capability.
        JsonNode? result = method switch
        {
            "initialize" => new JsonObject
            {
                ["protocolVersion"] = request["params"]?["protocolVersion"]?.GetValue<string>() ?? "2025-06-18",
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = "composio-stand-in", ["version"] = "1.0" },
            },
            "tools/list" => new JsonObject
            {
                ["tools"] = new JsonArray(Rows("composio-tools.txt").Select(r => (JsonNode)new JsonObject
                {
                    ["name"] = r[0],
                    ["description"] = r.ElementAtOrDefault(1) ?? "",
                    ["inputSchema"] = new JsonObject { ["type"] = "object" },
                }).ToArray()),
            },
            "ping" => new JsonObject(),
            _ => null,
        };
        var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]!.DeepClone() };
        if (result is null) response["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"Method not found: {method}" };
        else response["result"] = result;
        await WriteJsonAsync(ctx, response);
    }

    private async Task TelegramAsync(HttpListenerContext ctx, string tokenAndMethod, JsonNode? body)
    {
        var slash = tokenAndMethod.LastIndexOf('/');
        var bot = slash > 0 ? Rows("telegram-bots.txt").FirstOrDefault(r => r[0] == tokenAndMethod[..slash]) : null;
        if (bot is null)
        {
            await WriteJsonAsync(ctx, new JsonObject { ["ok"] = false, ["error_code"] = 401, ["description"] = "Unauthorized" }, 401);
            return;
        }
        switch (tokenAndMethod[(slash + 1)..])
        {
            case "getMe":
                // first_name repeats the username here, where Telegram returns the bot's display
                // name.
                await TelegramOkAsync(ctx, new JsonObject { ["id"] = long.Parse(bot[0].Split(':')[0]), ["is_bot"] = true, ["first_name"] = bot[1], ["username"] = bot[1] });
                break;
            case "getUpdates":
                // update_id is the message's line number, so ?offset=N returns the lines from N on.
                var offset = long.TryParse(ctx.Request.QueryString["offset"], out var o) ? o : 0;
                // Unlike Telegram, which drops updates once a later offset confirms them, the file
                // is read afresh on every call, so a poll with no offset returns every line again.
                var updates = Rows("telegram-messages.txt").Select((r, i) => (Id: i + 1L, Row: r)).Where(u => u.Id >= offset)
                    .Select(u => (JsonNode)new JsonObject
                    {
                        ["update_id"] = u.Id,
                        ["message"] = new JsonObject
                        {
                            ["message_id"] = u.Id,
                            ["chat"] = new JsonObject { ["id"] = long.Parse(u.Row[0]), ["title"] = u.Row[1], ["type"] = "private" },
                            ["text"] = u.Row.ElementAtOrDefault(2) ?? "",
                        },
                    });
                await TelegramOkAsync(ctx, new JsonArray(updates.ToArray()));
                break;
            case "sendMessage":
                var chatId = body?["chat_id"]?.ToString() ?? "";
                var text = body?["text"]?.GetValue<string>() ?? "";
                await File.AppendAllTextAsync(Path.Combine(DataDir, "telegram-sent.txt"), $"{chatId}\t{text.ReplaceLineEndings(" ")}\n");
                // The reply holds only the chat id and text, not the message_id and date of a
                // Telegram Message, and a chat_id that is not a number, such as an @channel name
                // that Telegram accepts, fails long.Parse after the line was appended and ends as
                // the 500 answer from HandleAsync.
                await TelegramOkAsync(ctx, new JsonObject { ["chat"] = new JsonObject { ["id"] = long.Parse(chatId) }, ["text"] = text });
                break;
            default:
                await WriteJsonAsync(ctx, new JsonObject { ["ok"] = false, ["error_code"] = 404, ["description"] = "Not Found" }, 404);
                break;
        }
    }

    private static Task TelegramOkAsync(HttpListenerContext ctx, JsonNode result) =>
        WriteJsonAsync(ctx, new JsonObject { ["ok"] = true, ["result"] = result });

    /// <summary>Slack answers HTTP 200 with ok=false and an error code for a bad token.</summary>
    private Task SlackAuthTestAsync(HttpListenerContext ctx)
    {
        var token = ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "");
        var team = Rows("slack-tokens.txt").FirstOrDefault(r => r[0] == token && r.Length >= 3);
        return WriteJsonAsync(ctx, team is null
            ? new JsonObject { ["ok"] = false, ["error"] = "invalid_auth" }
            : new JsonObject { ["ok"] = true, ["team_id"] = team[1], ["team"] = team[2], ["user"] = "bot", ["url"] = $"https://{team[1].ToLowerInvariant()}.slack.com/" });
    }

    private List<string[]> Rows(string file)
    {
        var path = Path.Combine(DataDir, file);
        return File.Exists(path)
            ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => l.Split('\t')).ToList()
            : [];
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
