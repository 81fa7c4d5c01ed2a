namespace Synenia.App.Core.Services.Sandbox;

/// <summary>The sandbox in which skill scripts are checked and run.</summary>
public sealed class SandboxService
{
    private static readonly string[] ScriptExtensions = [".sh", ".bash", ".py", ".js", ".mjs", ".ts", ".ps1", ".bat", ".cmd", ".rb", ".pl", ".php"];

    /// <summary>The gate a skill file passes: "instructions" (Markdown the model reads), "script" (code the sandbox runs),
    /// "binary" (not reviewable as text) or "resource" (other text files).</summary>
    public static string GateKindOf(string relativePath, ReadOnlySpan<byte> content)
    {
        if (content.IndexOf((byte)0) >= 0) return "binary";
        var ext = Path.GetExtension(relativePath).ToLowerInvariant();
        if (ScriptExtensions.Contains(ext) || content.StartsWith("#!"u8)) return "script";
        return ext is ".md" or ".markdown" ? "instructions" : "resource";
    }
}
