namespace Synenia.App.Core.Services;

/// <summary>One keyboard or mouse action: its kind (click, type, key, ...), the value sent and the window/control it targets.</summary>
public sealed record InputEvent(string Type, string? Value, string? Target);

/// <summary>The desktop's keyboard and mouse: captures the user's input for the process recorder and sends it again on replay.</summary>
public interface IDesktopInputDevice
{
    bool IsAvailable { get; }

    /// <summary>Starts handing every captured input event to <paramref name="onEvent"/> (on a background thread).</summary>
    void StartCapture(Action<InputEvent> onEvent);

    void StopCapture();

    /// <summary>Sends one input event to the desktop.</summary>
    Task SendAsync(InputEvent input, CancellationToken ct);
}
