using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Synenia.App.Core.Models;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>Bridge connections page: the connections, their local agents and query logs.</summary>
public partial class BridgeConnectionsViewModel : ObservableObject
{
    private const string SettingKey = "Bridge:Connections";
    private readonly ConfigurationService _config;

    public BridgeConnectionsViewModel(ConfigurationService config) => _config = config;

    public ObservableCollection<BridgeConnection> Connections { get; } = new();
    public ObservableCollection<BridgeQueryLog> QueryLogs { get; } = new();

    [ObservableProperty] private bool _isLoading;

    [RelayCommand]
    private Task Initialize()
    {
        IsLoading = true;
        Connections.Clear();
        var json = _config.GetSetting(SettingKey);
        if (!string.IsNullOrWhiteSpace(json))
            foreach (var connection in JsonConvert.DeserializeObject<List<BridgeConnection>>(json) ?? new())
                Connections.Add(connection);
        IsLoading = false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void DeleteConnection(BridgeConnection connection)
    {
        Connections.Remove(connection);
        _config.UpdateSetting(SettingKey, JsonConvert.SerializeObject(Connections.ToList()));
    }

    [RelayCommand] private Task OpenAgentConfigForConnection(BridgeConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task StopAgentForConnection(BridgeConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task TestConnection(BridgeConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task DownloadConfig(BridgeConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task ShowDetails(BridgeConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task ShowQueryLogs(BridgeConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task OpenEditDialog(BridgeConnection connection) => throw new NotImplementedException();
    [RelayCommand] private Task RegenerateKeys(BridgeConnection connection) => throw new NotImplementedException();
}
