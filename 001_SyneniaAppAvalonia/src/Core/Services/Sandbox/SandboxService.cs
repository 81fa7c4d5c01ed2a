namespace Synenia.App.Core.Services.Sandbox;

/// <summary>The sandbox in which skill scripts are checked and run.</summary>
public sealed class SandboxService
{
}
