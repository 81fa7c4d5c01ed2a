// Stands in for the desktop input device (keyboard/mouse hooks for recording, input injection for replay), which a
// plain machine here does not offer. Capture: every line written to <data>/input-device/events.jsonl, e.g.
// {"type":"click","value":"left","target":"Notepad › File"}, is handed to the recorder (the file is emptied as it is
// read). Replay: each event that would be sent is appended to <data>/input-device/replay.log.
using System.Text.Json;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.Services;

/// <summary>Plain input-device stand-in: hands the recorder the events it is given and logs what a replay would send.</summary>
public sealed class InputDeviceStub : IDesktopInputDevice
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _folder;
    private readonly object _gate = new();
    private Timer? _capture;
    private Action<InputEvent>? _onEvent;

    public InputDeviceStub(ConfigurationService config)
    {
        _folder = Path.Combine(config.StoragePath, "input-device");
        Directory.CreateDirectory(_folder);
    }

    public string EventsFile => Path.Combine(_folder, "events.jsonl");
    public string ReplayLog => Path.Combine(_folder, "replay.log");

    public bool IsAvailable => true;

    public void StartCapture(Action<InputEvent> onEvent)
    {
        _onEvent = onEvent;
        _capture = new Timer(_ => Poll(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
    }

    /// <summary>Stops capturing; events already written are still handed over first.</summary>
    public void StopCapture()
    {
        _capture?.Dispose();
        _capture = null;
        Poll();
        _onEvent = null;
    }

    private void Poll()
    {
        lock (_gate)
        {
            if (_onEvent is null || !File.Exists(EventsFile)) return;
            var lines = File.ReadAllLines(EventsFile);
            if (lines.Length == 0) return;
            File.WriteAllText(EventsFile, "");
            foreach (var line in lines.Where(l => l.Trim().Length > 0))
                _onEvent(JsonSerializer.Deserialize<InputEvent>(line, JsonOptions)!);
        }
    }

    public Task SendAsync(InputEvent input, CancellationToken ct) =>
        File.AppendAllTextAsync(ReplayLog, $"{DateTime.Now:O}\t{input.Type}\t{input.Target}\t{input.Value}\n", ct);
}
