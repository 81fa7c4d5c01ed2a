// Stand-in for a local Ollama server: the HTTP side (version and model list) over a folder of model files.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Stubs.StubHttp;

namespace OllamaStub;

/// <summary>Serves /api/version and /api/tags on 127.0.0.1; the models are the files &lt;name&gt;/&lt;tag&gt; under the model folder.</summary>
public sealed partial class OllamaStubServer : IDisposable
{
    public const string Version = "0.0.0-stub";

    private readonly HttpListener _listener = new();

    public OllamaStubServer(int port, string modelDir)
    {
        Port = port;
        ModelDir = Path.GetFullPath(modelDir);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    public string ModelDir { get; }

    /// <summary>The address to put in the app's Ollama URL setting.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public void Start()
    {
        Directory.CreateDirectory(ModelDir);
        Serve(_listener, HandleAsync);
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var route = (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath.TrimEnd('/'));
        try
        {
            switch (route)
            {
                case ("GET", "/api/version"):
                    await WriteJsonAsync(ctx, new JsonObject { ["version"] = Version });
                    break;
                case ("GET", "/api/tags"):
                    await WriteJsonAsync(ctx, new JsonObject { ["models"] = new JsonArray(Models().ToArray()) });
                    break;
                default:
                    if (await HandleModelsAsync(ctx, route)) break;
                    await WriteJsonAsync(ctx, new JsonObject { ["error"] = $"unknown route {route.Item1} {route.Item2}" }, 404);
                    break;
            }
        }
        catch (Exception ex)
        {
            try
            {
                await WriteJsonAsync(ctx, new JsonObject { ["error"] = ex.Message }, 500);
            }
            catch (Exception) { }
        }
    }

    /// <summary>One /api/tags entry per file &lt;name&gt;/&lt;tag&gt;: size, SHA-256 digest and modification time come from the file.</summary>
    private IEnumerable<JsonNode> Models()
    {
        foreach (var dir in Directory.EnumerateDirectories(ModelDir).Order())
            foreach (var file in Directory.EnumerateFiles(dir).Order())
            {
                var info = new FileInfo(file);
                var name = $"{info.Directory!.Name}:{info.Name}";
                using var stream = info.OpenRead();
                yield return new JsonObject
                {
                    ["name"] = name,
                    ["model"] = name,
                    ["modified_at"] = info.LastWriteTimeUtc.ToString("o"),
                    ["size"] = info.Length,
                    ["digest"] = Convert.ToHexStringLower(SHA256.HashData(stream)),
                    ["details"] = new JsonObject { ["format"] = "gguf", ["family"] = info.Directory.Name },
                };
            }
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
