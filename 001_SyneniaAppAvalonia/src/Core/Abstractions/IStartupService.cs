namespace Synenia.App.Core.Abstractions;

/// <summary>Registers the app to start with the operating system.</summary>
public interface IStartupService
{
    void SetAutoStart(bool enabled);
}
