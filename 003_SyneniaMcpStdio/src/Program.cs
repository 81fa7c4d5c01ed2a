/*
 * Bridges a line-based JSON-RPC client on stdin/stdout to an HTTP endpoint. Main reads the JSON
 * config named by --config and returns a distinct exit code for each setup failure. It then probes
 * the endpoint's health URL and loops, POSTing each non-blank stdin line as-is and writing the
 * reply body back as one stdout line. Failed HTTP calls and exceptions become JSON-RPC error
 * objects from BuildErrorEnvelope, which reuses the request's id so the client can match them. The
 * one HttpClient sends the bearer token and Accept header with every request.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Synenia.Mcp.Stdio;

/// <summary>
/// Minimal stdio ↔ Streamable-HTTP bridge. Reads JSON-RPC lines from stdin,
/// POSTs each to Synenia's HTTP endpoint with the bearer token, writes the
/// response to stdout. Loads endpoint + token from a per-client config file.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Null means --config is absent or is the last argument with no value after it; exit code
        // 2 signals bad usage.
        var configPath = ParseConfigArg(args);
        if (configPath is null)
        {
            await Console.Error.WriteLineAsync(
                "Usage: synenia-mcp-stdio --config <path-to-{vaultId}.json>");
            return 2;
        }

        if (!File.Exists(configPath))
        {
            await Console.Error.WriteLineAsync($"Config file not found: {configPath}");
            await Console.Error.WriteLineAsync(
                "The Synenia app must be running and the vault must be open. " +
                "Open Synenia → Settings → MCP to copy the config snippet for your client.");
            return 3;
        }

        ClientConfig config;
        try
        {
            // A config whose JSON is the literal null deserializes to null, so the throw gives it
            // exit code 4 along with malformed JSON.
            config = JsonSerializer.Deserialize<ClientConfig>(await File.ReadAllTextAsync(configPath), Json)
                     ?? throw new InvalidDataException("Empty config.");
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"Could not parse config file: {ex.Message}");
            return 4;
        }

        if (string.IsNullOrEmpty(config.Endpoint) || string.IsNullOrEmpty(config.Token))
        {
            await Console.Error.WriteLineAsync("Config file missing 'endpoint' or 'token'.");
            return 5;
        }

        // The five-minute timeout bounds each request; a timeout throws inside the loop and is
        // reported as an error envelope for that request, so the bridge keeps running.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Quick liveness check before blocking on stdin
        try
        {
            using var probe = await http.GetAsync(config.Endpoint.Replace("/mcp", "/health"));
            if (!probe.IsSuccessStatusCode && probe.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            {
                await Console.Error.WriteLineAsync(
                    $"Synenia MCP server at {config.Endpoint} returned {(int)probe.StatusCode}. Is the app running and the vault open?");
                return 6;
            }
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync(
                $"Synenia MCP server unreachable at {config.Endpoint}: {ex.Message}");
            return 7;
        }

        using var stdin = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
        // No BOM and "\n" line endings keep stdout readable as one JSON message per line, and
        // AutoFlush sends each reply at once.
        await using var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
        {
            AutoFlush = true,
            NewLine = "\n"
        };

        string? requestLine;
        // ReadLineAsync returns null only when stdin closes, which ends the loop with exit code 0.
        while ((requestLine = await stdin.ReadLineAsync()) is not null)
        {
            if (string.IsNullOrWhiteSpace(requestLine)) continue;

            try
            {
                using var content = new StringContent(requestLine, Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync(config.Endpoint, content);

                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    await stdout.WriteLineAsync(BuildErrorEnvelope(requestLine, $"HTTP {(int)resp.StatusCode}: {body}"));
                    continue;
                }

                // A notification gets no JSON-RPC reply, so an empty success body writes nothing.
                if (string.IsNullOrWhiteSpace(body)) continue;

                // Removing line breaks keeps a multi-line response body on a single stdout line.
                await stdout.WriteLineAsync(body.ReplaceLineEndings(""));
            }
            catch (Exception ex)
            {
                await stdout.WriteLineAsync(BuildErrorEnvelope(requestLine, ex.Message));
            }
        }

        return 0;
    }

    private static string? ParseConfigArg(string[] args)
    {
        // The bound stops one short of the end so args[i + 1] exists; the first --config found
        // wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--config")
            {
                return ExpandHome(args[i + 1]);
            }
        }

        return null;
    }

    private static string ExpandHome(string path)
    {
        // Only a leading "~/" is expanded; "~" alone or "~name/..." pass through unchanged.
        if (path.StartsWith("~/"))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
        }

        return path;
    }

    private static string BuildErrorEnvelope(string? requestLine, string message)
    {
        var idPart = "null";
        try
        {
            using var doc = JsonDocument.Parse(requestLine ?? "{}");
            // TryGetProperty throws on a non-object root such as an array, which the catch turns
            // into a null id. A string id is re-serialized, a numeric id is copied verbatim, and a
            // missing id or one of any other kind gives null.
            if (doc.RootElement.TryGetProperty("id", out var idEl))
            {
                idPart = idEl.ValueKind switch
                {
                    JsonValueKind.String => JsonSerializer.Serialize(idEl.GetString(), Json),
                    JsonValueKind.Number => idEl.GetRawText(),
                    _ => "null"
                };
            }
        }
        catch { /* unparseable request — fallback to null id */ }

        // Braces are doubled to escape them in the interpolated string, and the message is
        // JSON-serialized so quotes and control characters stay valid. -32099 lies in JSON-RPC's
        // reserved server-error range.
        return $"{{\"jsonrpc\":\"2.0\",\"id\":{idPart},\"error\":{{\"code\":-32099,\"message\":{JsonSerializer.Serialize(message, Json)}}}}}";
    }

    /// <summary>
    /// Used both for reading the config and for serializing error strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The explicit JsonPropertyName attributes bind the lower-case JSON keys, and Port is 0 when
    /// the key is absent.
    /// </summary>
    private sealed record ClientConfig(
        [property: JsonPropertyName("vaultId")] string? VaultId,
        [property: JsonPropertyName("endpoint")] string? Endpoint,
        [property: JsonPropertyName("port")] int Port,
        [property: JsonPropertyName("token")] string? Token);
}
