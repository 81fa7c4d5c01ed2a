using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>BMD page: connections, the create dialog, click-path config, sync history and extract runs.</summary>
public partial class BmdViewModel : ObservableObject
{
    private const string SettingKey = "Bmd:Connections";
    private const string CrmCustomers = "CRM customers";
    private readonly ConfigurationService _config;

    public BmdViewModel(ConfigurationService config) => _config = config;

    public static IReadOnlyList<string> ExtractTargets { get; } = new[] { CrmCustomers };

    public ObservableCollection<BmdConnection> Connections { get; } = new();
    public ObservableCollection<BmdExtractorEditor> ConfigExtractors { get; } = new();
    public ObservableCollection<BmdAliasEditor> ConfigAliases { get; } = new();
    public ObservableCollection<BmdSyncLog> HistoryLogs { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isCreateDialogOpen;
    [ObservableProperty] private string _createName = "";
    [ObservableProperty] private string _createBaseUrl = "";
    [ObservableProperty] private string _createUsername = "";
    [ObservableProperty] private string _createPassword = "";
    [ObservableProperty] private string _createMandantNr = "";
    [ObservableProperty] private bool _createInactive;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isConfigDialogOpen;
    [ObservableProperty] private BmdConnection? _configTargetConnection;
    [ObservableProperty] private bool _isLoadingConfig;
    [ObservableProperty] private string? _configError;
    [ObservableProperty] private bool _isSavingConfig;
    [ObservableProperty] private bool _isHistoryDialogOpen;
    [ObservableProperty] private BmdConnection? _historyTargetConnection;
    [ObservableProperty] private bool _isLoadingHistory;
    [ObservableProperty] private string? _historyError;
    [ObservableProperty] private bool _isExtractDialogOpen;
    [ObservableProperty] private BmdConnection? _extractTargetConnection;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ExtractKindVisible))] private string _extractTarget = CrmCustomers;
    [ObservableProperty] private object? _extractKind;
    [ObservableProperty] private decimal? _extractLimit = 100;
    [ObservableProperty] private string _extractQuery = "";
    [ObservableProperty] private bool _extractHeadless = true;
    [ObservableProperty] private bool _isExtracting;
    [ObservableProperty] private string _extractStatusText = "";
    [ObservableProperty] private string? _extractResultMessage;

    public bool ExtractKindVisible => ExtractTarget == CrmCustomers;

    [RelayCommand]
    private Task Initialize() => Refresh();

    [RelayCommand]
    private Task Refresh()
    {
        IsLoading = true;
        ErrorMessage = null;
        Connections.Clear();
        var json = _config.GetSetting(SettingKey);
        if (!string.IsNullOrWhiteSpace(json))
            foreach (var connection in JsonConvert.DeserializeObject<List<BmdConnection>>(json) ?? new())
                Connections.Add(connection);
        IsLoading = false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void OpenCreateDialog()
    {
        CreateName = CreateBaseUrl = CreateUsername = CreatePassword = CreateMandantNr = "";
        CreateInactive = false;
        ErrorMessage = null;
        IsCreateDialogOpen = true;
    }

    [RelayCommand] private void CloseCreateDialog() => IsCreateDialogOpen = false;
    [RelayCommand] private Task SaveCreate() => throw new NotImplementedException();
    [RelayCommand] private Task TestConnection(BmdConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task OpenConfigDialog(BmdConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task SaveConfig() => throw new NotImplementedException();
    [RelayCommand] private void CloseConfigDialog() => IsConfigDialogOpen = false;
    [RelayCommand] private void AddAlias() => ConfigAliases.Add(new BmdAliasEditor());
    [RelayCommand] private void RemoveAlias(BmdAliasEditor alias) => ConfigAliases.Remove(alias);
    [RelayCommand] private Task OpenHistoryDialog(BmdConnection connection) => throw new NotImplementedException();
    [RelayCommand] private void CloseHistoryDialog() => IsHistoryDialogOpen = false;
    [RelayCommand] private Task RunExtract() => throw new NotImplementedException();
    [RelayCommand] private void CloseExtractDialog() => IsExtractDialogOpen = false;

    [RelayCommand]
    private void OpenExtractDialog(BmdConnection connection)
    {
        ExtractTargetConnection = connection;
        ExtractResultMessage = null;
        IsExtractDialogOpen = true;
    }

    [RelayCommand]
    private void DeleteConnection(BmdConnection connection)
    {
        Connections.Remove(connection);
        _config.UpdateSetting(SettingKey, JsonConvert.SerializeObject(Connections.ToList()));
    }
}
