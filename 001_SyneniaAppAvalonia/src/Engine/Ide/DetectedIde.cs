namespace Synenia.Engine.Ide;

/// <summary>An IDE found on this machine, offered in the routine start picker.</summary>
public sealed record DetectedIde(IdeType IdeType, string DisplayName, string ExecutablePath)
{
    public override string ToString() => DisplayName;
}
