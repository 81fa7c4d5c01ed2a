namespace Synenia.App.Core.Services.RestApi;

/// <summary>Reads an OpenAPI specification (file path or URL) into REST API entries.</summary>
public class OpenApiImportService
{
    public Task<ImportResult> ImportAsync(string source) => throw new NotImplementedException();
}
