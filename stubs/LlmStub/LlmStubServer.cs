// Stand-in for an OpenAI-compatible LLM server: the HTTP side (chat completions, streamed or not, and the model list).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using static Stubs.StubHttp;

namespace LlmStub;

/// <summary>Serves /v1/chat/completions and /v1/models on 127.0.0.1; replies come from <see cref="ReplyRules"/>.</summary>
public sealed class LlmStubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _dataDir;

    public LlmStubServer(int port, string? dataDir = null)
    {
        Port = port;
        _dataDir = dataDir;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>The address to put in the app's LLM base URL setting.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/v1";

    public void Start()
    {
        if (_dataDir is not null) Directory.CreateDirectory(_dataDir);
        Serve(_listener, HandleAsync);
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        try
        {
            if (ctx.Request.HttpMethod == "GET" && path.EndsWith("/models"))
                await WriteJsonAsync(ctx, new JsonObject
                {
                    ["object"] = "list",
                    ["data"] = new JsonArray(Models().Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model", ["owned_by"] = "stub" }).ToArray()),
                });
            else if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/chat/completions"))
                await CompleteAsync(ctx);
            else
            {
                // Unknown routes get an empty 404 body here, not the JSON error object the OpenAI
                // API sends.
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        }
        catch (Exception ex)
        {
            try
            {
                await WriteJsonAsync(ctx, new JsonObject { ["error"] = new JsonObject { ["message"] = ex.Message, ["type"] = "invalid_request_error" } }, 400);
            }
            catch (Exception) { }
        }
    }

    private async Task CompleteAsync(HttpListenerContext ctx)
    {
        var text = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
        if (_dataDir is not null)
            lock (_listener) File.AppendAllText(Path.Combine(_dataDir, "requests.jsonl"), JsonNode.Parse(text)!.ToJsonString() + "\n");
        var request = JsonNode.Parse(text)!.AsObject();
        // A request without a model falls back to the first listed name, where the OpenAI API
        // rejects the request.
        var model = request["model"]?.GetValue<string>() ?? Models()[0];
        var messages = request["messages"]!.AsArray()
            .Select(m => (Role: m!["role"]!.GetValue<string>(), Content: ContentText(m["content"])))
            .ToList();
        var reply = ReplyRules.Reply(messages);
        var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12];
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Streamed replies never carry usage, even when stream_options asks for it as the OpenAI
        // API allows.
        if (request["stream"]?.GetValue<bool>() != true)
        {
            await WriteJsonAsync(ctx, new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = reply },
                    ["finish_reason"] = "stop",
                }),
                ["usage"] = Usage(messages, reply),
            });
            return;
        }

        // Server-sent events: one chunk per word (with its trailing space), then a stop chunk and [DONE].
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.SendChunked = true;
        var output = ctx.Response.OutputStream;
        async Task SendAsync(JsonObject delta, string? finish)
        {
            var chunk = new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }),
            };
            await output.WriteAsync(Encoding.UTF8.GetBytes("data: " + chunk.ToJsonString() + "\n\n"));
            await output.FlushAsync();
        }
        await SendAsync(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
        foreach (var piece in System.Text.RegularExpressions.Regex.Split(reply, @"(?<=\s)").Where(p => p.Length > 0))
        {
            await SendAsync(new JsonObject { ["content"] = piece }, null);
            await Task.Delay(5);
        }
        await SendAsync(new JsonObject(), "stop");
        await output.WriteAsync(Encoding.UTF8.GetBytes("data: [DONE]\n\n"));
        ctx.Response.Close();
    }

    /// <summary>Content is a string or a list of parts ({type:"text", text}).</summary>
    private static string ContentText(JsonNode? content) => content switch
    {
        JsonArray parts => string.Join("\n", parts.Select(p => p?["text"]?.GetValue<string>()).Where(t => t is not null)),
        JsonValue v => v.GetValue<string>(),
        _ => "",
    };

    private static JsonObject Usage(List<(string Role, string Content)> messages, string reply)
    {
        // Counts are whitespace-separated words, not tokenizer tokens: "Hello there" counts as 2.
        int Words(string s) => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var prompt = messages.Sum(m => Words(m.Content));
        return new JsonObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = Words(reply), ["total_tokens"] = prompt + Words(reply) };
    }

    private List<string> Models()
    {
        var file = _dataDir is null ? null : Path.Combine(_dataDir, "models.txt");
        var names = file is not null && File.Exists(file)
            ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList()
            : [];
        return names.Count > 0 ? names : ["stub-model"];
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
