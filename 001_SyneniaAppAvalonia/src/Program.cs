using Avalonia;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Synenia.App.Core.Services;
using Velopack;

namespace Synenia.App.Avalonia;

/// <summary>Entry point: logging (level and console as stored in settings), the Velopack install/update hook, then the Avalonia desktop lifetime.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        Log.Logger = CreateLogger(new ConfigurationService());
        try
        {
            Log.Information("Starting");
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Unhandled exception at start");
            throw;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>The daily log file, and the console when Settings > General turns it on, at the log level chosen there.</summary>
    public static Logger CreateLogger(ConfigurationService config)
    {
        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synenia", "Logs");
        var logger = new LoggerConfiguration()
            .MinimumLevel.Is(Enum.TryParse<LogEventLevel>(config.GetSetting("Logging:MinLevel"), out var level) ? level : LogEventLevel.Information)
            .WriteTo.File(Path.Combine(logs, "synenia-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14);
        if (bool.TryParse(config.GetSetting("Logging:ConsoleEnabled"), out var console) && console)
            logger.WriteTo.Console();
        return logger.CreateLogger();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
