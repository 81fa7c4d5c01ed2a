using System.Text.Encodings.Web;
using System.Text.Json;

namespace Synenia.App.Core.Services;

/// <summary>App settings as "Area:Key" string pairs in settings.json in the app data folder (SYNENIA_DATA_DIR overrides the folder); flags are stored as "true"/"false", as bool.Parse readers expect.</summary>
public class ConfigurationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _settings;
    private readonly string _settingsFile;

    public ConfigurationService()
    {
        // A blank or whitespace-only value counts as unset.
        var dir = Environment.GetEnvironmentVariable("SYNENIA_DATA_DIR");
        StoragePath = string.IsNullOrWhiteSpace(dir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synenia")
            : dir;
        // Ensures the folder exists before any Save; does nothing when it already exists.
        Directory.CreateDirectory(StoragePath);
        _settingsFile = Path.Combine(StoragePath, "settings.json");
        // Malformed JSON or a non-string value throws from the constructor, while a file holding
        // just null gives an empty set. Keys are case-sensitive.
        _settings = File.Exists(_settingsFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_settingsFile)) ?? new()
            : new();
    }

    public string StoragePath { get; }

    public string? GetSetting(string key)
    {
        // A missing key gives null; each typed getter supplies its own default.
        lock (_lock) return _settings.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// Every update rewrites the whole file synchronously, inside the lock.
    /// </summary>
    public void UpdateSetting(string key, string value)
    {
        lock (_lock)
        {
            _settings[key] = value;
            Save();
        }
    }

    // Written to a temp file and moved into place, so a reader never sees a half-written file.
    private void Save()
    {
        // The process and thread ids keep temp names apart when several app instances share one
        // data folder.
        var temp = _settingsFile + "." + Environment.ProcessId + "." + Environment.CurrentManagedThreadId + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_settings, JsonOptions));
        File.Move(temp, _settingsFile, overwrite: true);
    }

    private void Set(string key, string? value)
    {
        // Null removes the key, so the getter falls back to its default; removing an absent key
        // skips the write.
        if (value is null)
        {
            lock (_lock)
            {
                if (!_settings.Remove(key)) return;
                Save();
            }
        }
        else UpdateSetting(key, value);
    }

    /// <summary>A list of strings kept as JSON under one key.</summary>
    public List<string> GetList(string key) => JsonSerializer.Deserialize<List<string>>(GetSetting(key) ?? "[]") ?? [];

    /// <summary>
    /// Stored as a JSON array string. GetList gives an empty list when the key is missing and
    /// throws on malformed JSON.
    /// </summary>
    public void SetList(string key, IEnumerable<string> values) => UpdateSetting(key, JsonSerializer.Serialize(values));

    /// <summary>
    /// Missing or unparsable values give the fallback; bool.TryParse accepts any casing of true or
    /// false.
    /// </summary>
    private bool GetBool(string key, bool fallback) => bool.TryParse(GetSetting(key), out var b) ? b : fallback;
    private void SetBool(string key, bool value) => UpdateSetting(key, value ? "true" : "false");
    /// <summary>
    /// Missing or unparsable values give the fallback. No range is enforced, so 0 or negative
    /// values pass through.
    /// </summary>
    private int GetInt(string key, int fallback) => int.TryParse(GetSetting(key), out var i) ? i : fallback;

    /// <summary>
    /// Setting any nullable string property here to null deletes its key.
    /// </summary>
    public string? AnthropicApiKey { get => GetSetting("CliAgents:AnthropicApiKey"); set => Set("CliAgents:AnthropicApiKey", value); }
    public string? GeminiApiKey { get => GetSetting("CliAgents:GeminiApiKey"); set => Set("CliAgents:GeminiApiKey", value); }
    public string? OpenAiCliApiKey { get => GetSetting("CliAgents:OpenAiApiKey"); set => Set("CliAgents:OpenAiApiKey", value); }
    public string? ClaudeCodePath { get => GetSetting("CliAgents:ClaudeCodePath"); set => Set("CliAgents:ClaudeCodePath", value); }
    public string? GeminiCliPath { get => GetSetting("CliAgents:GeminiCliPath"); set => Set("CliAgents:GeminiCliPath", value); }
    public string? OpenCodePath { get => GetSetting("CliAgents:OpenCodePath"); set => Set("CliAgents:OpenCodePath", value); }
    public string? AiderPath { get => GetSetting("CliAgents:AiderPath"); set => Set("CliAgents:AiderPath", value); }
    public string? ClinePath { get => GetSetting("CliAgents:ClinePath"); set => Set("CliAgents:ClinePath", value); }
    public string? ContinuePath { get => GetSetting("CliAgents:ContinuePath"); set => Set("CliAgents:ContinuePath", value); }
    public string? CursorAgentPath { get => GetSetting("CliAgents:CursorAgentPath"); set => Set("CliAgents:CursorAgentPath", value); }
    public string? CodexCliPath { get => GetSetting("CliAgents:CodexCliPath"); set => Set("CliAgents:CodexCliPath", value); }
    public string? OpenClawPath { get => GetSetting("CliAgents:OpenClawPath"); set => Set("CliAgents:OpenClawPath", value); }
    public string? DefaultWorkingDirectory { get => GetSetting("CliAgents:DefaultWorkingDirectory"); set => Set("CliAgents:DefaultWorkingDirectory", value); }
    /// <summary>
    /// Int setters always store a value; there is no way to clear one back to its default.
    /// </summary>
    public int CliMaxTurns { get => GetInt("CliAgents:MaxTurns", 25); set => UpdateSetting("CliAgents:MaxTurns", value.ToString()); }
    public bool CliSkipPermissions { get => GetBool("CliAgents:SkipPermissions", false); set => SetBool("CliAgents:SkipPermissions", value); }
    /// <summary>
    /// Agent enable flags default to true when unset, while SkipPermissions and ShellExecution
    /// default to false.
    /// </summary>
    public bool ClaudeCodeEnabled { get => GetBool("CliAgents:ClaudeCodeEnabled", true); set => SetBool("CliAgents:ClaudeCodeEnabled", value); }
    public bool GeminiCliEnabled { get => GetBool("CliAgents:GeminiCliEnabled", true); set => SetBool("CliAgents:GeminiCliEnabled", value); }
    public bool OpenCodeEnabled { get => GetBool("CliAgents:OpenCodeEnabled", true); set => SetBool("CliAgents:OpenCodeEnabled", value); }
    public bool AiderEnabled { get => GetBool("CliAgents:AiderEnabled", true); set => SetBool("CliAgents:AiderEnabled", value); }
    public bool ClineEnabled { get => GetBool("CliAgents:ClineEnabled", true); set => SetBool("CliAgents:ClineEnabled", value); }
    public bool ContinueEnabled { get => GetBool("CliAgents:ContinueEnabled", true); set => SetBool("CliAgents:ContinueEnabled", value); }
    public bool CursorAgentEnabled { get => GetBool("CliAgents:CursorAgentEnabled", true); set => SetBool("CliAgents:CursorAgentEnabled", value); }
    public bool CodexCliEnabled { get => GetBool("CliAgents:CodexCliEnabled", true); set => SetBool("CliAgents:CodexCliEnabled", value); }
    public bool OpenClawEnabled { get => GetBool("CliAgents:OpenClawEnabled", true); set => SetBool("CliAgents:OpenClawEnabled", value); }
    public bool ShellExecutionEnabled { get => GetBool("CliAgents:ShellExecutionEnabled", false); set => SetBool("CliAgents:ShellExecutionEnabled", value); }

    public bool SyneniaAgentEnabled { get => GetBool("Agent:Enabled", true); set => SetBool("Agent:Enabled", value); }
    public bool AgentAuditLogEnabled { get => GetBool("Agent:AuditLog", true); set => SetBool("Agent:AuditLog", value); }
    public bool AgentSessionPersistenceEnabled { get => GetBool("Agent:SessionPersistence", true); set => SetBool("Agent:SessionPersistence", value); }
    public int AgentMaxSteps { get => GetInt("Agent:MaxSteps", 20); set => UpdateSetting("Agent:MaxSteps", value.ToString()); }
    public string? AgentAllowedTools { get => GetSetting("Agent:AllowedTools"); set => Set("Agent:AllowedTools", value); }

    public string? BrowserPreferred { get => GetSetting("Browser:Preferred"); set => Set("Browser:Preferred", value); }
    public string BrowserProfileMode { get => GetSetting("Browser:ProfileMode") ?? "dedicated"; set => UpdateSetting("Browser:ProfileMode", value); }
    public string DedicatedBrowserProfilePath
    {
        // Derived until set: with StoragePath "/data" the default is "/data/BrowserProfile", and
        // nothing is stored for it.
        get => GetSetting("Browser:DedicatedProfilePath") ?? Path.Combine(StoragePath, "BrowserProfile");
        set => UpdateSetting("Browser:DedicatedProfilePath", value);
    }
    public int BrowserDebugPort { get => GetInt("Browser:DebugPort", 9222); set => UpdateSetting("Browser:DebugPort", value.ToString()); }
    public bool BrowserAllowAutonomousStart { get => GetBool("Browser:AllowAutonomousStart", false); set => SetBool("Browser:AllowAutonomousStart", value); }

    public bool McpServerEnabled { get => GetBool("Mcp:ServerEnabled", false); set => SetBool("Mcp:ServerEnabled", value); }
    public int McpServerPort { get => GetInt("Mcp:ServerPort", 23847); set => UpdateSetting("Mcp:ServerPort", value.ToString()); }
    public bool McpClientEnabled { get => GetBool("Mcp:ClientEnabled", false); set => SetBool("Mcp:ClientEnabled", value); }

    public bool BetaFeaturesEnabled { get => GetBool("UI:BetaFeaturesEnabled", false); set => SetBool("UI:BetaFeaturesEnabled", value); }
    public string? OllamaUrl { get => GetSetting("Ollama:Url"); set => Set("Ollama:Url", value); }

    /// <summary>The Ollama address to call: the setting, or Ollama's default when it is empty.</summary>
    public string OllamaBaseUrl => (string.IsNullOrWhiteSpace(OllamaUrl) ? "http://localhost:11434" : OllamaUrl).TrimEnd('/');
    /// <summary>
    /// Empty string when unset, never null.
    /// </summary>
    public string RemoteSupportUrl { get => GetSetting("Support:RemoteSupportUrl") ?? ""; set => UpdateSetting("Support:RemoteSupportUrl", value); }
    public string SupportRequestUrl { get => GetSetting("Support:SupportRequestUrl") ?? ""; set => UpdateSetting("Support:SupportRequestUrl", value); }
}
