namespace Synenia.App.Core.Services.RestApi;

/// <summary>Result of importing REST APIs from an OpenAPI specification: its title and one entry per operation.</summary>
public sealed class ImportResult
{
    public string Title { get; init; } = "";
    public IReadOnlyList<RestApiEntry> Apis { get; init; } = [];
}

/// <summary>One REST endpoint the agent may call, as kept in the settings.</summary>
public sealed class RestApiEntry
{
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Method { get; set; } = "GET";
    public string BaseUrl { get; set; } = "";
    public string PathTemplate { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Enabled { get; set; } = true;
}
