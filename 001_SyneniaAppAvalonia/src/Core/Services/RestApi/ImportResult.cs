namespace Synenia.App.Core.Services.RestApi;

/// <summary>Result of importing REST APIs from an OpenAPI specification.</summary>
public sealed class ImportResult
{
}
