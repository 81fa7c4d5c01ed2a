using System.Diagnostics;

namespace Synenia.App.Core.Services;

/// <summary>Runs the CLI coding agents and reports which of them are installed, with their versions.</summary>
public class CliProcessService
{
    private readonly ConfigurationService _config;

    public CliProcessService(ConfigurationService config)
    {
        _config = config;
        // Copied once: later config changes don't reach it, and setting it doesn't write back to
        // config.
        SkipAllPermissions = config.CliSkipPermissions;
    }

    public bool SkipAllPermissions { get; set; }

    /// <summary>
    /// The probes run one after the other, each allowed up to ten seconds.
    /// </summary>
    public async Task<CliCapabilities> DetectCapabilitiesAsync()
    {
        var claude = await GetVersionAsync(_config.ClaudeCodePath, "claude");
        var gemini = await GetVersionAsync(_config.GeminiCliPath, "gemini");
        return new CliCapabilities(claude is not null, claude, gemini is not null, gemini);
    }

    private static async Task<string?> GetVersionAsync(string? path, string exeName)
    {
        var exe = CliAgentDetector.Resolve(path, exeName);
        if (exe is null) return null;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe, "--version")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process is null) return null;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var output = await process.StandardOutput.ReadToEndAsync(cts.Token);
            await process.WaitForExitAsync(cts.Token);
            // Takes the first stdout line, trimmed: "1.2.3\nmore" gives "1.2.3". Empty output
            // gives "", which still counts as available.
            return output.Trim().Split('\n').FirstOrDefault()?.Trim() ?? "";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or OperationCanceledException or InvalidOperationException)
        {
            return null;
        }
    }
}

/// <summary>Which CLI agents were found, with the version line each printed.</summary>
public sealed record CliCapabilities(bool ClaudeCodeAvailable, string? ClaudeCodeVersion, bool GeminiCliAvailable, string? GeminiCliVersion);
