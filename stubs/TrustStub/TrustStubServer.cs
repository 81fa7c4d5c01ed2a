// Stand-in for the trust layer's timestamp and signature authorities: the HTTP side.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Stubs.StubHttp;

namespace TrustStub;

/// <summary>Serves POST /timestamp {sha256} and POST /sign {sha256, mode} on 127.0.0.1; each receipt carries an HMAC over its fields.</summary>
public sealed class TrustStubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private byte[] _key = [];

    public TrustStubServer(int port, string dataDir)
    {
        Port = port;
        _dataDir = dataDir;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    /// <summary>The address to put in the app's "SwissTrustLayer:BaseUrl" setting.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public void Start()
    {
        Directory.CreateDirectory(_dataDir);
        var keyFile = Path.Combine(_dataDir, "key.bin");
        if (!File.Exists(keyFile)) File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
        _key = File.ReadAllBytes(keyFile);
        Serve(_listener, HandleAsync);
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.Trim('/');
        try
        {
            if (ctx.Request.HttpMethod != "POST" || path is not ("timestamp" or "sign"))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            var request = JsonNode.Parse(await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync())!.AsObject();
            var hash = request["sha256"]!.GetValue<string>();
            if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new ArgumentException("sha256 must be 64 hex digits");
            var receipt = new JsonObject
            {
                ["kind"] = path,
                ["sha256"] = hash.ToLowerInvariant(),
                ["time"] = DateTime.UtcNow.ToString("O"),
            };
            if (path == "sign")
            {
                receipt["mode"] = request["mode"]?.GetValue<string>() ?? "qes_on_demand";
                receipt["signer"] = "Trust layer stand-in";
            }
            lock (_listener)
            {
                var log = Path.Combine(_dataDir, "issued.jsonl");
                receipt["serial"] = File.Exists(log) ? File.ReadLines(log).Count() + 1 : 1;
                receipt["token"] = Convert.ToHexString(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(receipt.ToJsonString()))).ToLowerInvariant();
                File.AppendAllText(log, receipt.ToJsonString() + "\n");
            }
            await WriteJsonAsync(ctx, receipt);
        }
        catch (Exception ex)
        {
            try
            {
                await WriteJsonAsync(ctx, new JsonObject { ["error"] = ex.Message }, 400);
            }
            catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Close();
}
