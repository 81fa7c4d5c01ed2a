using Synenia.App.Core.Abstractions;

namespace Synenia.App.Avalonia.Services;

/// <summary>Avalonia side of IWindowService.</summary>
public class AvaloniaWindowService : IWindowService
{
}
