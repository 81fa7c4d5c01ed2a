namespace Synenia.App.Core.Services;

/// <summary>Finds CLI coding agents: a configured path that exists, or the executable on PATH.</summary>
public static class CliAgentDetector
{
    public static bool IsAvailable(string? path, string exeName) => Resolve(path, exeName) is not null;

    public static string? Resolve(string? path, string exeName)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            if (File.Exists(path)) return path;
            if (Path.IsPathRooted(path)) return null;
            exeName = path;
        }
        var exts = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';').Prepend("")
            : new[] { "" };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var ext in exts)
            {
                var candidate = Path.Combine(dir, exeName + ext);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }
}
