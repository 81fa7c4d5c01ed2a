namespace Synenia.App.Core.Services;

/// <summary>Finds CLI coding agents: a configured path that exists, or the executable on PATH; on Linux and macOS the file must be executable.</summary>
public static class CliAgentDetector
{
    public static bool IsAvailable(string? path, string exeName) => Resolve(path, exeName) is not null;

    public static string? Resolve(string? path, string exeName)
    {
        // A configured path wins only if it is an executable file. A rooted path that isn't gives
        // null without trying PATH, and a relative one replaces exeName in the PATH search.
        if (!string.IsNullOrWhiteSpace(path))
        {
            if (IsExecutable(path)) return path;
            if (Path.IsPathRooted(path)) return null;
            exeName = path;
        }
        // Windows tries the bare name first, then each PATHEXT extension: "claude", "claude.EXE",
        // "claude.CMD"; the first hit in PATH order wins.
        var exts = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';').Prepend("")
            : new[] { "" };
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var ext in exts)
            {
                var candidate = Path.Combine(dir, exeName + ext);
                if (IsExecutable(candidate)) return candidate;
            }
        return null;
    }

    /// <summary>
    /// On Unix any execute bit counts, including one the current user lacks.
    /// </summary>
    private static bool IsExecutable(string file) => File.Exists(file)
        && (OperatingSystem.IsWindows() || (File.GetUnixFileMode(file) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0);
}
