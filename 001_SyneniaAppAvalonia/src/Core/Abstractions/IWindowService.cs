namespace Synenia.App.Core.Abstractions;

/// <summary>Access to the app's windows for services that act on the desktop (Computer Use).</summary>
public interface IWindowService
{
}
