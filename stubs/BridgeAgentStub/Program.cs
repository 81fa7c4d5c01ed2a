// Stand-in for the local database bridge agent that a bridge connection's config file sets up.
// It reads that config (ClientId, ApiKey, Port, LogFile), listens on 127.0.0.1:Port and answers GET /test
// when the X-Client-Id and X-Api-Key headers match the config; every request is appended as one JSON line
// (Timestamp, QueryType, ErrorMessage, ExecutionTimeMs, ResultRows) to LogFile, which the app shows as query logs.
// It reaches no database. Usage: dotnet stubs/BridgeAgentStub/bin/.../BridgeAgentStub.dll --config <file>
using System.Diagnostics;
using System.Net;
using System.Text.Json;

var configFile = args.SkipWhile(a => a != "--config").Skip(1).FirstOrDefault()
    ?? throw new ArgumentException("usage: BridgeAgentStub --config <file>");
var config = JsonDocument.Parse(File.ReadAllText(configFile)).RootElement;
string Get(string name) => config.GetProperty(name).ToString();
var logFile = Get("LogFile");

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{Get("Port")}/");
listener.Start();
Console.WriteLine($"Bridge agent for {Get("ClientId")} listening on port {Get("Port")}");

while (true)
{
    var context = await listener.GetContextAsync();
    var watch = Stopwatch.StartNew();
    var request = context.Request;
    string? error = null;
    if (request.Url?.AbsolutePath != "/test") { context.Response.StatusCode = 404; error = "Unknown request " + request.Url?.AbsolutePath; }
    else if (request.Headers["X-Client-Id"] != Get("ClientId") || request.Headers["X-Api-Key"] != Get("ApiKey"))
    { context.Response.StatusCode = 401; error = "Invalid client id or key"; }
    // The log line is written before the answer, so a caller that reads the log after its answer finds it.
    var line = JsonSerializer.Serialize(new
    {
        Timestamp = DateTime.Now,
        QueryType = "TEST",
        ErrorMessage = error,
        ExecutionTimeMs = watch.ElapsedMilliseconds,
        ResultRows = error is null ? 1 : (int?)null,
    });
    File.AppendAllText(logFile, line + Environment.NewLine);
    var body = JsonSerializer.SerializeToUtf8Bytes(new { ok = error is null, error });
    context.Response.ContentType = "application/json";
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}
