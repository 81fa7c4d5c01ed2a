namespace Synenia.App.Avalonia.ViewModels;

/// <summary>Categories of the settings page (one per Settings_Cat_* entry).</summary>
public enum SettingsCategory
{
    General,
    Ai,
    SyneniaAgent,
    Ollama,
    Knowledge,
    Account,
    Connection,
    Editor,
    Shortcuts,
    DatabaseBridge,
    McpServers,
    AgentBridge,
    EmailRag,
    RestApis,
    Skills,
    Integrations,
    SwissTrustLayer,
    System,
    Sandbox,
    SpeechToText,
    About,
    HelpSupport
}
