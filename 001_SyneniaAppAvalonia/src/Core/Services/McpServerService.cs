/*
 * Serves a small JSON-RPC endpoint on the loopback address for MCP clients, answering initialize,
 * ping, tools/list and tools/call for a fixed set of six tools. StartAsync creates a fresh random
 * token, binds the port, writes both to a per-vault JSON file and starts an accept loop that gives
 * each request its own task. Stop closes the listener, which ends that loop, and deletes the file.
 * Request handling checks the token set by the latest StartAsync, so a restart shuts out clients
 * holding the old one. Tool calls that touch the window or clipboard run on the Avalonia UI
 * thread.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Synenia.App.Core.Models.Mcp;
using Synenia.App.Core.Services.Vault;

namespace Synenia.App.Core.Services;

/// <summary>
/// The app's own MCP server on localhost, offering its tools to other agents: JSON-RPC on POST /mcp and
/// GET /health, each request with the bearer token. While it runs, the client config {vaultId}.json
/// (endpoint and token, read by synenia-mcp-stdio) lies in ~/.synenia/mcp/ (setting "Mcp:ClientConfigDir").
/// </summary>
public class McpServerService : IDisposable
{
    /// <summary>
    /// The strings after each description are parameter names; ToolJson turns them into required
    /// string properties of the tool's input schema.
    /// </summary>
    private static readonly McpToolDefinition[] Tools =
    [
        new("screenshot", "Takes a PNG screenshot of the app window."),
        new("get_clipboard", "Returns the text on the clipboard."),
        new("set_clipboard", "Puts text on the clipboard.", "text"),
        new("list_files", "Lists the files and folders (with a trailing /) in a folder.", "path"),
        new("read_file", "Returns the text of a file.", "path"),
        new("list_processes", "Lists the running processes, one \"id name\" per line."),
    ];

    private readonly ConfigurationService _config;
    private readonly VaultLifecycleService _vault;
    /// <summary>
    /// The listener, token, config file and port belong to the current run: Stop clears the
    /// previous run, and each StartAsync replaces them.
    /// </summary>
    private HttpListener? _listener;
    private string? _token;
    private string? _configFile;
    private int _port;

    public McpServerService(ConfigurationService config, VaultLifecycleService vault)
    {
        _config = config;
        _vault = vault;
        // Quitting the app stops the server too, so no config file is left pointing at a closed port.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    public bool IsRunning { get; private set; }

    /// <summary>
    /// While running this is the bound port, otherwise the configured one; the two can differ if
    /// the setting changes after StartAsync.
    /// </summary>
    public int Port => IsRunning ? _port : _config.McpServerPort;

    public IReadOnlyList<McpToolDefinition> GetToolDefinitions() => Tools;

    /// <summary>(Re)starts the listener on the configured port and writes the client config file.</summary>
    public Task StartAsync()
    {
        // Stopping first closes any earlier listener and deletes its config file, so a restart
        // never leaves two listeners or a stale token file.
        Stop();
        _port = _config.McpServerPort;
        // 32 random bytes become 64 lowercase hex characters, with a new token on every start.
        _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        // If Start throws (for example when the port is in use), the config file is never written
        // and IsRunning stays false.
        listener.Start();
        _listener = listener;

        // The vault folder's name keys the config file, so each open vault gets its own file; with
        // no open vault it is default.json.
        var vaultId = _vault.IsOpen ? Path.GetFileName(_vault.CurrentVaultFolder) : "default";
        var folder = _config.GetSetting("Mcp:ClientConfigDir")
                     ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".synenia", "mcp");
        Directory.CreateDirectory(folder);
        _configFile = Path.Combine(folder, vaultId + ".json");
        File.WriteAllText(_configFile, new JsonObject
        {
            ["vaultId"] = vaultId,
            ["endpoint"] = $"http://127.0.0.1:{_port}/mcp",
            ["port"] = _port,
            ["token"] = _token,
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

        IsRunning = true;
        // Not awaited: the loop runs until the listener is closed.
        _ = ServeAsync(listener);
        return Task.CompletedTask;
    }

    public void Stop()
    {
        _listener?.Close();
        _listener = null;
        // Deleting the file tells clients the server is gone; _configFile stays null until a start
        // has written one.
        if (_configFile is not null) File.Delete(_configFile);
        _configFile = null;
        IsRunning = false;
    }

    public void Dispose() => Stop();

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Stop closes the listener, and returning here ends the
            // loop quietly.
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request gets its own task, so a slow tool call does not hold up accepting the
            // next connection.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var response = ctx.Response;
        try
        {
            var path = ctx.Request.Url!.AbsolutePath;
            // Every path, /health included, needs the exact header "Bearer <token>"; a missing
            // header reads as null and gets 401.
            if (ctx.Request.Headers["Authorization"] != "Bearer " + _token) response.StatusCode = 401;
            else if (path == "/health") await WriteAsync(response, new JsonObject { ["status"] = "ok" });
            else if (path != "/mcp" || ctx.Request.HttpMethod != "POST") response.StatusCode = 404;
            else
            {
                // A parse error or an empty body falls to the catch below and becomes a 400 with
                // the exception message as plain text.
                var request = await JsonNode.ParseAsync(ctx.Request.InputStream) ?? throw new JsonException("Empty request.");
                // A notification (no id) gets no JSON-RPC answer.
                if (request["id"] is null) response.StatusCode = 202;
                else await WriteAsync(response, await AnswerAsync(request));
            }
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ex.Message));
        }
        finally
        {
            // Closing in finally sends the response in every case, including 401, 404 and 202,
            // where no body was written.
            response.Close();
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, JsonNode body)
    {
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    private static async Task<JsonObject> AnswerAsync(JsonNode request)
    {
        var args = request["params"];
        var method = (string?)request["method"];
        // Unknown methods map to null, which becomes the JSON-RPC method-not-found error below;
        // initialize echoes the client's protocol version or falls back to a fixed one.
        JsonNode? result = method switch
        {
            "initialize" => new JsonObject
            {
                ["protocolVersion"] = (string?)args?["protocolVersion"] ?? "2025-06-18",
                ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject
                {
                    ["name"] = typeof(McpServerService).Assembly.GetName().Name,
                    ["version"] = typeof(McpServerService).Assembly.GetName().Version?.ToString(),
                },
            },
            "ping" => new JsonObject(),
            "tools/list" => new JsonObject { ["tools"] = new JsonArray(Tools.Select(ToolJson).ToArray<JsonNode?>()) },
            "tools/call" => await CallToolAsync((string?)args?["name"], args?["arguments"]),
            _ => null,
        };
        // The id is deep-cloned because a JsonNode that already has a parent (the request) cannot
        // be added to another object.
        var answer = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]!.DeepClone() };
        if (result is null) answer["error"] = new JsonObject { ["code"] = -32601, ["message"] = $"Method not found: {method}" };
        else answer["result"] = result;
        return answer;
    }

    private static JsonObject ToolJson(McpToolDefinition tool) => new()
    {
        ["name"] = tool.Name,
        ["description"] = tool.Description,
        ["inputSchema"] = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(tool.Parameters.Select(p =>
                KeyValuePair.Create<string, JsonNode?>(p, new JsonObject { ["type"] = "string" }))),
            ["required"] = new JsonArray(tool.Parameters.Select(p => (JsonNode?)p).ToArray()),
        },
    };

    private static async Task<JsonObject> CallToolAsync(string? name, JsonNode? args)
    {
        // Arg throws for a missing or null argument; it is called inside the try, so that ends as
        // a tool error result, not a JSON-RPC error.
        string Arg(string key) => (string?)args?[key] ?? throw new ArgumentException($"Missing argument '{key}'.");
        try
        {
            // Tool failures, unknown tool names included, return as a normal result with isError
            // set, so the HTTP answer stays 200.
            var content = name switch
            {
                "screenshot" => new JsonObject { ["type"] = "image", ["data"] = await OnMainWindowAsync(ScreenshotAsync), ["mimeType"] = "image/png" },
                "get_clipboard" => Text(await OnMainWindowAsync(w => w.Clipboard!.TryGetTextAsync()) ?? ""),
                "set_clipboard" => Text(await OnMainWindowAsync(async w => { await w.Clipboard!.SetTextAsync(Arg("text")); return "Copied."; })),
                "list_files" => Text(string.Join('\n', new DirectoryInfo(Arg("path")).EnumerateFileSystemInfos()
                    .Select(f => f is DirectoryInfo ? f.Name + "/" : f.Name).Order())),
                "read_file" => Text(await File.ReadAllTextAsync(Arg("path"))),
                "list_processes" => Text(string.Join('\n', Process.GetProcesses().Select(p => $"{p.Id} {p.ProcessName}"))),
                _ => throw new ArgumentException($"Unknown tool '{name}'."),
            };
            return new JsonObject { ["content"] = new JsonArray(content) };
        }
        catch (Exception ex)
        {
            return new JsonObject { ["content"] = new JsonArray(Text(ex.Message)), ["isError"] = true };
        }
    }

    private static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    private static Task<string> ScreenshotAsync(Window window)
    {
        // Renders the window's visual tree into an offscreen bitmap and returns it as
        // base64-encoded PNG, the form MCP image content uses.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height));
        bitmap.Render(window);
        using var png = new MemoryStream();
        bitmap.Save(png, PngBitmapEncoderOptions.Default);
        return Task.FromResult(Convert.ToBase64String(png.ToArray()));
    }

    /// <summary>
    /// Runs the work on the UI thread, where Avalonia windows and the clipboard must be used; with
    /// no classic desktop lifetime or main window it throws, and CallToolAsync reports that as a
    /// tool error.
    /// </summary>
    private static Task<T> OnMainWindowAsync<T>(Func<Window, Task<T>> work) => Dispatcher.UIThread.InvokeAsync(() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
            ? work(window)
            : throw new InvalidOperationException("The app window is not open."));
}
