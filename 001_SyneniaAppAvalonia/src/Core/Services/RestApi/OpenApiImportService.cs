/*
 * Turns an OpenAPI 3 or Swagger 2 JSON document, read from a local file or fetched over HTTP(S),
 * into one RestApiEntry per operation. All entries share one base URL, taken from the first server
 * or from host, scheme and basePath. A specification with no operations is rejected.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Synenia.App.Core.Abstractions;

namespace Synenia.App.Core.Services.RestApi;

/// <summary>Reads an OpenAPI specification (file path or URL; JSON, OpenAPI 3 or Swagger 2) into REST API entries.</summary>
public class OpenApiImportService
{
    /// <summary>
    /// One shared client serves every import, so connections are reused. A slow server fails after
    /// 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly string[] Methods = ["get", "put", "post", "delete", "patch", "head", "options"];

    public async Task<ImportResult> ImportAsync(string source)
    {
        // Only absolute http or https addresses are downloaded. Any other source is read as a file
        // path.
        var isUrl = Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https");
        var text = isUrl ? await Http.GetStringAsync(uri) : await File.ReadAllTextAsync(source);
        var spec = JsonNode.Parse(text) as JsonObject ?? throw new FormatException("The specification is not a JSON object.");

        var baseUrl = spec["servers"]?[0]?["url"]?.GetValue<string>()
            ?? (spec["host"] is { } host
                ? $"{spec["schemes"]?[0]?.GetValue<string>() ?? "https"}://{host.GetValue<string>()}{spec["basePath"]?.GetValue<string>()}"
                : "");
        // A relative server address is relative to where the specification was loaded from.
        if (isUrl && !Uri.IsWellFormedUriString(baseUrl, UriKind.Absolute))
            baseUrl = new Uri(uri!, baseUrl).ToString();

        var apis = new List<RestApiEntry>();
        // A missing "paths" object yields no entries, which leads to the error below.
        foreach (var (path, item) in spec["paths"] as JsonObject ?? new JsonObject())
            foreach (var method in Methods)
            {
                if (item?[method] is not JsonObject op) continue;
                var operationId = op["operationId"]?.GetValue<string>();
                var summary = op["summary"]?.GetValue<string>();
                // The slug comes from operationId, else from method and path. For GET /pets/{id}
                // without an operationId, "get_/pets/{id}" becomes "get__pets_id_", then
                // "get__pets_id" after trimming underscores.
                apis.Add(new RestApiEntry
                {
                    Name = summary ?? operationId ?? $"{method.ToUpperInvariant()} {path}",
                    Slug = Regex.Replace(operationId ?? $"{method}_{path}", "[^A-Za-z0-9_]+", "_").Trim('_').ToLowerInvariant(),
                    Method = method.ToUpperInvariant(),
                    BaseUrl = baseUrl.TrimEnd('/'),
                    PathTemplate = path,
                    Description = op["description"]?.GetValue<string>() ?? summary ?? "",
                });
            }
        // The message comes from the localized string table.
        if (apis.Count == 0)
            throw new InvalidOperationException(L.GetString("OpenApi_Status_NoOperations"));
        // Without info.title, the file path or URL stands in as the title.
        return new ImportResult { Title = spec["info"]?["title"]?.GetValue<string>() ?? source, Apis = apis };
    }
}
