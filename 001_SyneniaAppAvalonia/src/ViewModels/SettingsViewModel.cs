using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.ViewModels;

/// <summary>State of the settings page: active category, support request fields and the general settings it shows.</summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly ConfigurationService? _config;
    private readonly UpdateService? _updates;

    public SettingsViewModel()
    {
        var services = (Application.Current as App)?.Services;
        _config = services?.GetService<ConfigurationService>();
        _updates = services?.GetService<UpdateService>();

        _mailgunApiKey = _config?.GetSetting("Mailgun:ApiKey") ?? "";
        _mailgunDomain = _config?.GetSetting("Mailgun:Domain") ?? "";
        _mailgunSender = _config?.GetSetting("Mailgun:Sender") ?? "";
        _consoleLoggingEnabled = bool.TryParse(_config?.GetSetting("Logging:ConsoleEnabled"), out var console) && console;
        _minLogLevel = _config?.GetSetting("Logging:MinLevel") ?? nameof(LogEventLevel.Information);
        if (_updates != null && services?.GetService<IDispatcherService>() is { } dispatcher)
            _updates.UpdateStatusChanged += status => dispatcher.RunOnUI(() => UpdateStatusText = status);
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOllama))]
    private SettingsCategory _activeCategory = SettingsCategory.General;

    public bool IsOllama => ActiveCategory == SettingsCategory.Ollama;

    [ObservableProperty] private int _supportMinutes;
    [ObservableProperty] private string? _supportSubject;
    [ObservableProperty] private string? _supportDescription;

    public string RootDir => _config?.StoragePath ?? "";

    [ObservableProperty] private string _mailgunApiKey;
    [ObservableProperty] private string _mailgunDomain;
    [ObservableProperty] private string _mailgunSender;
    [ObservableProperty] private bool _consoleLoggingEnabled;

    public IReadOnlyList<string> LogLevelOptions { get; } = Enum.GetNames<LogEventLevel>();
    [ObservableProperty] private string _minLogLevel;

    public string InstalledVersion => _updates?.CurrentVersion ?? "";
    [ObservableProperty] private string _updateStatusText = "";

    /// <summary>In the order of MainWindowViewModel.SelectedLanguageIndex, which the language box sets.</summary>
    public IReadOnlyList<string> LocaleOptions { get; } = new[] { "de", "en", "it", "es" };

    partial void OnMailgunApiKeyChanged(string value) => _config?.UpdateSetting("Mailgun:ApiKey", value);
    partial void OnMailgunDomainChanged(string value) => _config?.UpdateSetting("Mailgun:Domain", value);
    partial void OnMailgunSenderChanged(string value) => _config?.UpdateSetting("Mailgun:Sender", value);
    partial void OnConsoleLoggingEnabledChanged(bool value) => _config?.UpdateSetting("Logging:ConsoleEnabled", value.ToString());
    partial void OnMinLogLevelChanged(string value) => _config?.UpdateSetting("Logging:MinLevel", value);

    /// <summary>Avalonia's developer tools are an outside program not shipped with the app; a plain stand-in says so.</summary>
    [RelayCommand]
    private Task OpenDevTools()
        => (Application.Current as App)?.Services?.GetService<Synenia.App.Core.Abstractions.IMessageDialogService>()
               ?.ShowInfoAsync("The Avalonia developer tools are not part of this build.", "Developer tools") ?? Task.CompletedTask;

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        if (_updates != null)
            await _updates.CheckForUpdateAsync();
    }
}
