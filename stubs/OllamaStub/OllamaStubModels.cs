// Stand-in for a local Ollama server, part 2: pull (from its library folder, with streamed progress), loaded models (ps),
// keep-alive (load/unload through generate) and create (a copy, optionally "quantized").
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static Stubs.StubHttp;

namespace OllamaStub;

public sealed partial class OllamaStubServer
{
    // Bits per weight of each quantization the stand-in knows; models are taken as F16 (16 bits per weight).
    private static readonly Dictionary<string, double> QuantBits = new(StringComparer.OrdinalIgnoreCase)
    {
        ["q4_K_M"] = 4.5, ["q4_K_S"] = 4.5, ["q8_0"] = 8.5,
    };

    // Loaded model name -> when it unloads (DateTime.MaxValue: never).
    private readonly ConcurrentDictionary<string, DateTime> _loaded = new();

    /// <summary>Where /api/pull copies models from: the "library" folder beside the model folder, laid out like it (&lt;name&gt;/&lt;tag&gt;).</summary>
    public string LibraryDir => Path.Combine(Path.GetDirectoryName(ModelDir)!, "library");

    private async Task<bool> HandleModelsAsync(HttpListenerContext ctx, (string, string) route)
    {
        switch (route)
        {
            case ("POST", "/api/pull"):
                await PullAsync(ctx, await ReadJsonAsync(ctx));
                return true;
            case ("GET", "/api/ps"):
                foreach (var expired in _loaded.Where(m => m.Value <= DateTime.UtcNow).ToList()) _loaded.TryRemove(expired);
                var loaded = Models().Where(m => _loaded.ContainsKey(m["name"]!.GetValue<string>())).ToList();
                foreach (var m in loaded) m["expires_at"] = _loaded[m["name"]!.GetValue<string>()].ToString("o");
                await WriteJsonAsync(ctx, new JsonObject { ["models"] = new JsonArray(loaded.ToArray()) });
                return true;
            // Every /api/generate request only loads or unloads the model. A prompt is ignored and
            // the response is always empty, where Ollama would generate text from the prompt.
            case ("POST", "/api/generate"):
                await LoadAsync(ctx, await ReadJsonAsync(ctx));
                return true;
            case ("POST", "/api/create"):
                await CreateAsync(ctx, await ReadJsonAsync(ctx));
                return true;
            default:
                return false;
        }
    }

    private static string FullName(string name) => name.Contains(':') ? name : name + ":latest";

    private static string FileOf(string dir, string name)
    {
        var parts = FullName(name).Split(':', 2);
        return Path.Combine(dir, parts[0], parts[1]);
    }

    /// <summary>Copies library/&lt;name&gt;/&lt;tag&gt; into the model folder in ten steps, one progress line each.</summary>
    private async Task PullAsync(HttpListenerContext ctx, JsonNode body)
    {
        var name = body["model"]?.GetValue<string>() ?? body["name"]?.GetValue<string>() ?? "";
        var source = FileOf(LibraryDir, name);
        if (!File.Exists(source))
        {
            await ErrorAsync(ctx, 500, "pull model manifest: file does not exist");
            return;
        }
        var target = FileOf(ModelDir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source)));
        await using var lines = new LineWriter(ctx, Stream(body));
        await lines.WriteAsync(new JsonObject { ["status"] = "pulling manifest" });
        await using (var input = File.OpenRead(source))
        await using (var output = File.Create(target + ".partial"))
        {
            var buffer = new byte[Math.Max(1, input.Length / 10)];
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                await lines.WriteAsync(new JsonObject { ["status"] = $"pulling {digest[7..19]}", ["digest"] = digest, ["total"] = input.Length, ["completed"] = output.Length });
            }
        }
        File.Move(target + ".partial", target, overwrite: true);
        await lines.WriteAsync(new JsonObject { ["status"] = "success" });
    }

    /// <summary>generate without a prompt loads a model; keep_alive (seconds, or a duration like "30m"; negative: forever; 0: unload) sets how long it stays.</summary>
    private async Task LoadAsync(HttpListenerContext ctx, JsonNode body)
    {
        var name = FullName(body["model"]?.GetValue<string>() ?? "");
        if (!File.Exists(FileOf(ModelDir, name)))
        {
            await ErrorAsync(ctx, 404, $"model '{name}' not found");
            return;
        }
        var keepAlive = ParseDuration(body["keep_alive"]?.ToString() ?? "5m");
        if (keepAlive == TimeSpan.Zero) _loaded.TryRemove(name, out _);
        else _loaded[name] = keepAlive < TimeSpan.Zero ? DateTime.MaxValue : DateTime.UtcNow + keepAlive;
        await WriteJsonAsync(ctx, new JsonObject
        {
            ["model"] = name,
            ["created_at"] = DateTime.UtcNow.ToString("o"),
            ["response"] = "",
            ["done"] = true,
            ["done_reason"] = keepAlive == TimeSpan.Zero ? "unload" : "load",
        });
    }

    private static TimeSpan ParseDuration(string text)
    {
        // Only a single number with at most one unit is accepted. A compound duration such as
        // "1h30m", which Ollama takes, throws here, and the request ends in a 500 error.
        var m = Regex.Match(text.Trim(), @"^(-?\d+(?:\.\d+)?)(ms|s|m|h)?$");
        if (!m.Success) throw new FormatException($"invalid duration \"{text}\"");
        var value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return m.Groups[2].Value switch
        {
            "ms" => TimeSpan.FromMilliseconds(value),
            "m" => TimeSpan.FromMinutes(value),
            "h" => TimeSpan.FromHours(value),
            _ => TimeSpan.FromSeconds(value),
        };
    }

    /// <summary>Creates model "model" from "from"; with "quantize" the copy keeps the share of the F16 source its bits per weight take.</summary>
    private async Task CreateAsync(HttpListenerContext ctx, JsonNode body)
    {
        var name = body["model"]?.GetValue<string>() ?? "";
        var source = FileOf(ModelDir, body["from"]?.GetValue<string>() ?? "");
        var quantize = body["quantize"]?.GetValue<string>();
        if (!File.Exists(source))
        {
            await ErrorAsync(ctx, 404, $"model '{body["from"]}' not found");
            return;
        }
        if (!string.IsNullOrEmpty(quantize) && !QuantBits.ContainsKey(quantize))
        {
            await ErrorAsync(ctx, 400, $"unsupported quantization type {quantize}");
            return;
        }
        var bytes = await File.ReadAllBytesAsync(source);
        var target = FileOf(ModelDir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using var lines = new LineWriter(ctx, Stream(body));
        if (!string.IsNullOrEmpty(quantize))
        {
            await lines.WriteAsync(new JsonObject { ["status"] = $"quantizing F16 model to {quantize.ToUpperInvariant()}" });
            // Quantizing only cuts the file down to its first bits/16 share: a 1600-byte source
            // with q4_K_M (4.5 bits) becomes its first 450 bytes. Ollama converts the weights
            // instead.
            bytes = bytes[..(int)(bytes.Length * QuantBits[quantize] / 16)];
        }
        await File.WriteAllBytesAsync(target, bytes);
        await lines.WriteAsync(new JsonObject { ["status"] = "writing manifest" });
        await lines.WriteAsync(new JsonObject { ["status"] = "success" });
    }

    private static Task ErrorAsync(HttpListenerContext ctx, int status, string error) =>
        WriteJsonAsync(ctx, new JsonObject { ["error"] = error }, status);

    private static bool Stream(JsonNode body) => body["stream"]?.GetValue<bool>() ?? true;

    private static async Task<JsonNode> ReadJsonAsync(HttpListenerContext ctx) =>
        JsonNode.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()) ?? new JsonObject();

    /// <summary>Writes NDJSON status lines as they come (stream: true), or only the last line (stream: false).</summary>
    private sealed class LineWriter(HttpListenerContext ctx, bool stream) : IAsyncDisposable
    {
        private JsonNode? _last;

        public async Task WriteAsync(JsonNode line)
        {
            _last = line;
            if (!stream) return;
            if (!ctx.Response.SendChunked)
            {
                ctx.Response.ContentType = "application/x-ndjson";
                ctx.Response.SendChunked = true;
            }
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(line.ToJsonString() + "\n"));
            await ctx.Response.OutputStream.FlushAsync();
        }

        public async ValueTask DisposeAsync()
        {
            if (stream) ctx.Response.Close();
            else if (_last is not null) await WriteJsonAsync(ctx, _last);
        }
    }
}
