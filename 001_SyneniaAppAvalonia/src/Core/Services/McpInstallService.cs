namespace Synenia.App.Core.Services;

/// <summary>Checks for and installs the runtimes and packages that stdio MCP servers need.</summary>
public class McpInstallService
{
    public McpRuntimeCheck CheckRuntime(string? runtime, string command)
    {
        var exe = string.IsNullOrWhiteSpace(runtime) ? command : runtime;
        return CliAgentDetector.IsAvailable(null, exe)
            ? new McpRuntimeCheck(true, null)
            : new McpRuntimeCheck(false, $"'{exe}' was not found on this computer. Install it and try again.");
    }

    public Task<McpInstallResult> InstallPackageAsync(string command, string[]? args) => throw new NotImplementedException();
}

/// <summary>Whether a server's runtime is installed.</summary>
public sealed record McpRuntimeCheck(bool Available, string? Error);

/// <summary>Result of installing a server's package.</summary>
public sealed record McpInstallResult(bool Success, string? Error);
