using System.Diagnostics;

namespace Synenia.App.Core.Services.Cdp;

/// <summary>Finds installed Chromium browsers, their default profiles and whether a DevTools debug port answers.</summary>
public static class BrowserDetector
{
    /// <summary>
    /// One client is shared by all probes. The two-second timeout makes a closed or hung port fail
    /// fast, surfacing as TaskCanceledException, which is caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Every BrowserType is probed. The preferred name matches the enum name ignoring case; if it
    /// is null or not installed, the first installed browser in enum order wins; the result is null
    /// when none is found.
    /// </summary>
    public static BrowserInfo? GetPreferredBrowser(string? preferred)
    {
        var found = Enum.GetValues<BrowserType>().Select(Find).OfType<BrowserInfo>().ToList();
        return found.FirstOrDefault(b => string.Equals(b.Type.ToString(), preferred, StringComparison.OrdinalIgnoreCase))
            ?? found.FirstOrDefault();
    }

    public static async Task<bool> IsDebugPortActiveAsync(int port)
    {
        try
        {
            // This is the DevTools /json/version endpoint; any success status counts as an active
            // port.
            using var response = await Http.GetAsync($"http://localhost:{port}/json/version");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when any process carries one of the platform spellings of the name.
    /// </summary>
    public static bool IsBrowserRunning(BrowserType type) => ProcessNames(type).Any(n => Process.GetProcessesByName(n).Length > 0);

    /// <summary>
    /// This only builds the usual location and never checks that the folder exists. Any OS other
    /// than Windows and macOS gets the Linux layout.
    /// </summary>
    public static string? GetDefaultProfilePath(BrowserType type)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            return type switch
            {
                BrowserType.Chrome => Path.Combine(local, "Google", "Chrome", "User Data"),
                BrowserType.Edge => Path.Combine(local, "Microsoft", "Edge", "User Data"),
                BrowserType.Brave => Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"),
                _ => Path.Combine(local, "Chromium", "User Data"),
            };
        if (OperatingSystem.IsMacOS())
        {
            var support = Path.Combine(home, "Library", "Application Support");
            return type switch
            {
                BrowserType.Chrome => Path.Combine(support, "Google", "Chrome"),
                BrowserType.Edge => Path.Combine(support, "Microsoft Edge"),
                BrowserType.Brave => Path.Combine(support, "BraveSoftware", "Brave-Browser"),
                _ => Path.Combine(support, "Chromium"),
            };
        }
        var config = Path.Combine(home, ".config");
        return type switch
        {
            BrowserType.Chrome => Path.Combine(config, "google-chrome"),
            BrowserType.Edge => Path.Combine(config, "microsoft-edge"),
            BrowserType.Brave => Path.Combine(config, "BraveSoftware", "Brave-Browser"),
            _ => Path.Combine(config, "chromium"),
        };
    }

    private static BrowserInfo? Find(BrowserType type)
    {
        var name = type switch { BrowserType.Edge => "Microsoft Edge", BrowserType.Brave => "Brave", BrowserType.Chromium => "Chromium", _ => "Google Chrome" };
        foreach (var candidate in Candidates(type))
        {
            // Rooted candidates (Windows, macOS) only need to exist; bare names (other systems)
            // are searched on PATH and must be executable.
            var path = Path.IsPathRooted(candidate) ? (File.Exists(candidate) ? candidate : null) : CliAgentDetector.Resolve(null, candidate);
            if (path is not null) return new BrowserInfo(path, name, type);
        }
        return null;
    }

    private static IEnumerable<string> Candidates(BrowserType type)
    {
        if (OperatingSystem.IsWindows())
        {
            var roots = new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
            var rel = type switch
            {
                BrowserType.Chrome => @"Google\Chrome\Application\chrome.exe",
                BrowserType.Edge => @"Microsoft\Edge\Application\msedge.exe",
                BrowserType.Brave => @"BraveSoftware\Brave-Browser\Application\brave.exe",
                _ => @"Chromium\Application\chrome.exe",
            };
            // GetFolderPath returns "" for a folder the system lacks. Combining that would leave a
            // relative path, which Find would send to the PATH search.
            return roots.Where(r => r.Length > 0).Select(r => Path.Combine(r, rel));
        }
        if (OperatingSystem.IsMacOS())
            return type switch
            {
                BrowserType.Chrome => ["/Applications/Google Chrome.app/Contents/MacOS/Google Chrome"],
                BrowserType.Edge => ["/Applications/Microsoft Edge.app/Contents/MacOS/Microsoft Edge"],
                BrowserType.Brave => ["/Applications/Brave Browser.app/Contents/MacOS/Brave Browser"],
                _ => ["/Applications/Chromium.app/Contents/MacOS/Chromium"],
            };
        return type switch
        {
            BrowserType.Chrome => ["google-chrome", "google-chrome-stable"],
            BrowserType.Edge => ["microsoft-edge", "microsoft-edge-stable"],
            BrowserType.Brave => ["brave-browser", "brave"],
            _ => ["chromium", "chromium-browser"],
        };
    }

    /// <summary>
    /// These are names as Process.GetProcessesByName expects them, without ".exe".
    /// </summary>
    private static string[] ProcessNames(BrowserType type) => type switch
    {
        BrowserType.Chrome => ["chrome", "Google Chrome", "google-chrome"],
        BrowserType.Edge => ["msedge", "Microsoft Edge", "microsoft-edge"],
        BrowserType.Brave => ["brave", "Brave Browser"],
        _ => ["chromium", "Chromium", "chromium-browser"],
    };
}
