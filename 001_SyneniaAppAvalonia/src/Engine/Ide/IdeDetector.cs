/*
 * Finds each known IDE's launcher command in the PATH directories and returns one entry per IDE
 * found, in the order of the Known table; an empty PATH gives an empty list.
 */
namespace Synenia.Engine.Ide;

/// <summary>Finds the IDEs whose command-line launchers are on the PATH.</summary>
public static class IdeDetector
{
    private static readonly (IdeType Type, string Command, string Name)[] Known =
    {
        (IdeType.VsCode, "code", "Visual Studio Code"),
        (IdeType.Cursor, "cursor", "Cursor"),
        (IdeType.Windsurf, "windsurf", "Windsurf"),
    };

    public static List<DetectedIde> Detect()
    {
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        var suffixes = OperatingSystem.IsWindows() ? new[] { ".cmd", ".exe" } : new[] { "" };
        var found = new List<DetectedIde>();
        foreach (var (type, command, name) in Known)
        {
            // PATH order comes first and suffix order second: with PATH A;B on Windows it tries
            // A\code.cmd, A\code.exe, then B\code.cmd, and keeps the first file that exists.
            var path = dirs.SelectMany(d => suffixes.Select(s => Path.Combine(d, command + s))).FirstOrDefault(File.Exists);
            if (path is not null)
                found.Add(new DetectedIde(type, name, path));
        }
        return found;
    }
}
