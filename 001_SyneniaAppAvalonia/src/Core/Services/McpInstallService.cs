using System.Diagnostics;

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

    /// <summary>
    /// Installs the package a runner command starts (the first argument that is neither an option nor "run"): npx through
    /// "npm install -g", uvx through "uv tool install", pipx through "pipx install". Other commands run
    /// what is already on the computer, so there is nothing to install. Re-running is harmless.
    /// </summary>
    public async Task<McpInstallResult> InstallPackageAsync(string command, string[]? args)
    {
        var package = args?.FirstOrDefault(a => !a.StartsWith('-') && a != "run");
        string[]? installer = Path.GetFileNameWithoutExtension(command).ToLowerInvariant() switch
        {
            "npx" => ["npm", "install", "-g"],
            "uvx" => ["uv", "tool", "install"],
            "pipx" => ["pipx", "install"],
            _ => null,
        };
        if (installer is null || package is null) return new McpInstallResult(true, null);

        var psi = new ProcessStartInfo(installer[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in installer.Skip(1).Append(package)) psi.ArgumentList.Add(a);
        try
        {
            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            await output;
            return process.ExitCode == 0
                ? new McpInstallResult(true, null)
                : new McpInstallResult(false, $"{installer[0]} exited with {process.ExitCode}: {error.Trim()}");
        }
        catch (Exception ex)
        {
            return new McpInstallResult(false, $"{installer[0]}: {ex.Message}");
        }
    }
}

/// <summary>Whether a server's runtime is installed.</summary>
public sealed record McpRuntimeCheck(bool Available, string? Error);

/// <summary>Result of installing a server's package.</summary>
public sealed record McpInstallResult(bool Success, string? Error);
