/*
 * Starts the bridge as a separate dotnet process, writes text to its stdin, and collects its exit
 * code, stdout and stderr, while an in-process HttpListener on a free loopback port answers as the
 * app's HTTP side. Each test builds a FakeServer with chosen status codes and reply body, writes a
 * JSON config pointing at it into a per-instance temp folder, and runs the bridge through Bridge.
 * FakeServer records each POST's Authorization header and body, so tests can check what the bridge
 * forwarded as well as the exact text it wrote to stdout.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace Synenia.Tests;

/// <summary>Runs the bridge as its own process against a listener of the test's own on 127.0.0.1.</summary>
public sealed class McpStdioBridgeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder, and
    /// Dispose deletes it with every config file inside.
    /// </summary>
    private readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("bridge-tests");

    public void Dispose() => _dir.Delete(recursive: true);

    [Theory]
    [InlineData(null, 2)]
    [InlineData("missing", 3)]
    [InlineData("{ not json", 4)]
    [InlineData("{\"endpoint\":\"$live\"}", 5)]
    [InlineData("{\"endpoint\":\"$live\",\"token\":\"t\"}", 6)]
    [InlineData("{\"endpoint\":\"$dead\",\"token\":\"t\"}", 7)]
    public async Task Startup_problems_exit_with_their_code(string? config, int code)
    {
        // The listener's /health answers 503, which the probe takes as the app not being ready.
        using var server = new FakeServer { HealthStatus = 503 };
        // A null config leaves --config without a path, and "missing" names a file that is never
        // written. Any other text is written as the config after $live becomes the listener's
        // endpoint and $dead becomes an endpoint on a port that was just found free, so nothing
        // listens there. The rows pair codes 2 to 7 with configs that get further each time: no
        // path, no file, bad JSON, no token, an app answering 503, then an unreachable port.
        string[] args = config switch
        {
            null => ["--config"], // a trailing --config without a path counts as absent
            "missing" => ["--config", Path.Combine(_dir.FullName, "missing.json")],
            _ => ["--config", WriteConfig(config.Replace("$live", server.Endpoint).Replace("$dead", $"http://127.0.0.1:{OllamaManagementTests.FreePort()}/mcp"))],
        };

        // Stdin is empty, so each case must end during startup without any request to handle.
        var (exit, stdout, stderr) = await Bridge(args, "");

        Assert.Equal(code, exit);
        // Startup problems must leave stdout empty and put their message on stderr.
        Assert.Equal("", stdout);
        Assert.NotEqual("", stderr);
    }

    [Fact]
    public async Task Request_line_goes_out_with_the_token_and_the_reply_comes_back_on_one_line()
    {
        // The reply is pretty-printed with both \n and \r\n breaks. The expected stdout shows
        // every \n and \r removed and the indenting spaces kept, so the whole reply fits on one
        // stdout line.
        using var server = new FakeServer { Reply = "{\n  \"jsonrpc\": \"2.0\",\r\n  \"id\": 1,\n  \"result\": {}\n}" };
        const string request = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}";

        // Stdin holds an empty line, the request and a whitespace-only line, yet exactly one POST
        // is expected, so blank and whitespace-only lines must not be forwarded.
        var (exit, stdout, _) = await Bridge(Config(server), $"\n{request}\n   \n");

        Assert.Equal(0, exit);
        Assert.Equal("{  \"jsonrpc\": \"2.0\",  \"id\": 1,  \"result\": {}}\n", stdout);
        // The request line goes out unchanged as the body, and the config's token arrives as a
        // Bearer header.
        Assert.Equal([("Bearer tok", request)], server.Posts);
    }

    [Fact]
    public async Task A_notification_answered_with_an_empty_202_writes_nothing_to_stdout()
    {
        // Reply stays at its empty default, so the 202 carries no body.
        using var server = new FakeServer { McpStatus = 202 };

        var (exit, stdout, _) = await Bridge(Config(server), "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n");

        Assert.Equal(0, exit);
        Assert.Equal("", stdout);
    }

    [Fact]
    public async Task Non_success_status_gives_an_error_envelope_with_the_request_id()
    {
        // A 401 probe still lets the bridge start; the refused token then shows on each request.
        using var server = new FakeServer { HealthStatus = 401, McpStatus = 401, Reply = "bad \"token\"" };

        // The id is a JSON string here, so the envelope must copy the id with its type as well as
        // its value.
        var (exit, stdout, _) = await Bridge(Config(server), "{\"jsonrpc\":\"2.0\",\"id\":\"r7\",\"method\":\"tools/list\"}\n");

        Assert.Equal(0, exit);
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":\"r7\",\"error\":{\"code\":-32099,\"message\":\"HTTP 401: bad \\u0022token\\u0022\"}}\n", stdout);
    }

    private string[] Config(FakeServer server) =>
        ["--config", WriteConfig($"{{\"vaultId\":\"v1\",\"endpoint\":\"{server.Endpoint}\",\"port\":{server.Port},\"token\":\"tok\"}}")];

    /// <summary>
    /// Every call writes v1.json, so a second call in the same test replaces the first file.
    /// </summary>
    private string WriteConfig(string json)
    {
        var path = Path.Combine(_dir.FullName, "v1.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Reads of stdout and stderr start before stdin is written, so the child can't stall on a full
    /// output pipe while the test is still writing. Closing stdin gives the bridge end of input.
    /// The 60-second token makes WaitForExitAsync throw rather than wait forever.
    /// </summary>
    private static async Task<(int Exit, string Stdout, string Stderr)> Bridge(string[] args, string stdin)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The Location of the bridge Program's assembly is the built dll, which the dotnet host
        // runs.
        psi.ArgumentList.Add(typeof(Synenia.Mcp.Stdio.Program).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(stdin);
        process.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await stdout, await stderr);
    }


    /// <summary>Answers GET /health with HealthStatus and every POST with McpStatus and Reply.</summary>
    private sealed class FakeServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        /// <summary>
        /// Listening starts before the constructor returns, so the endpoint takes requests as soon
        /// as a test holds the object. ServeAsync runs unawaited on the thread pool.
        /// </summary>
        public FakeServer()
        {
            Port = OllamaManagementTests.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public int Port { get; }
        public string Endpoint => $"http://127.0.0.1:{Port}/mcp";
        public int HealthStatus { get; init; } = 200;
        public int McpStatus { get; init; } = 200;
        public string Reply { get; init; } = "";
        /// <summary>
        /// The serve loop adds to this list; tests read it only after the bridge process has
        /// exited.
        /// </summary>
        public List<(string? Auth, string Body)> Posts { get; } = [];

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and the loop takes any
                // exception as the signal to stop.
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                // Any path other than /health counts as an MCP post, whatever the HTTP method.
                if (ctx.Request.Url!.AbsolutePath == "/health")
                {
                    ctx.Response.StatusCode = HealthStatus;
                }
                else
                {
                    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                    Posts.Add((ctx.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
                    ctx.Response.StatusCode = McpStatus;
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Reply));
                }
                // Closing the response sends it. For /health only the status goes out, with no
                // body.
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
