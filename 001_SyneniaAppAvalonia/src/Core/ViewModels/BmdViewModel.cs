/*
 * Drives the BMD page by running a local CLI for every operation. Each command builds an argument
 * list, and RunCli starts the process with "bmd" first and "--workspace <storage>/bmd" last, pipes
 * optional input to stdin and returns stdout, which callers parse as JSON. Create, test and delete
 * end with Refresh, so the connection list is reloaded from what the CLI reports. Each dialog has
 * its own open flag, busy flag and error property, and a failing call is caught into that error
 * property. The config dialog loads extractors and aliases into editable collections and sends
 * them back as one camel-cased JSON document on stdin.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Synenia.App.Core.Services;

namespace Synenia.App.Core.ViewModels;

/// <summary>BMD page: connections, the create dialog, click-path config, sync history and extract runs, all through the
/// local CLI, which keeps connections, config, history and records in its workspace and the passwords in the OS keychain.</summary>
public partial class BmdViewModel : ObservableObject
{
    /// <summary>The CLI program (an executable, or a .dll run with dotnet); "synenia" on the PATH when unset.</summary>
    private const string CliPathKey = "Bmd:CliPath";
    /// <summary>
    /// The default extract target and the only entry in ExtractTargets. ExtractKindVisible compares
    /// against it, so the kind option appears only while this target is chosen.
    /// </summary>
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
    /// <summary>
    /// NotifyPropertyChangedFor raises ExtractKindVisible whenever the target changes, because that
    /// computed property has no setter of its own to raise it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ExtractKindVisible))] private string _extractTarget = CrmCustomers;
    /// <summary>
    /// Typed as object so it can hold whatever the view binds. RunExtract passes its ToString() as
    /// the --kind value.
    /// </summary>
    [ObservableProperty] private object? _extractKind;
    /// <summary>
    /// Nullable decimal, as a numeric box gives. RunExtract uses 100 when it is empty and truncates
    /// toward zero, so 12.9 becomes "--limit 12".
    /// </summary>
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
    private async Task Refresh()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Stdout must be a JSON array. A literal "null" body yields an empty list through ??.
            // The collection is cleared only after parsing succeeds, so a failing call keeps the
            // previous list and shows the error.
            var connections = JsonConvert.DeserializeObject<List<BmdConnection>>(await RunCli(null, "connections", "list")) ?? new();
            Connections.Clear();
            foreach (var connection in connections)
                Connections.Add(connection);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        // Reached after success and after a caught error alike, so the loading flag is cleared
        // either way.
        IsLoading = false;
    }

    /// <summary>Runs "bmd &lt;args&gt; --workspace &lt;data&gt;/bmd" with the CLI, writes <paramref name="input"/> to its stdin,
    /// and returns its stdout; a non-zero exit throws with its stderr.</summary>
    private async Task<string> RunCli(string? input, params string[] args)
    {
        // A missing or empty setting falls back to "synenia", which process start resolves through
        // the PATH.
        var cli = _config.GetSetting(CliPathKey) is { Length: > 0 } path ? path : "synenia";
        // A .dll is run as "dotnet <dll>". The dll path is added first, so the CLI arguments added
        // below follow it.
        var start = cli.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("dotnet") { ArgumentList = { cli } }
            : new ProcessStartInfo(cli);
        // Arguments go in this order: "bmd", the caller's arguments, then the workspace. For
        // example, RunCli(null, "connections", "list") runs: bmd connections list --workspace
        // <StoragePath>/bmd.
        foreach (var arg in new[] { "bmd" }.Concat(args).Concat(new[] { "--workspace", Path.Combine(_config.StoragePath, "bmd") }))
            start.ArgumentList.Add(arg);
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        // All three streams are redirected so input can be piped in and both outputs captured.
        // Redirection requires UseShellExecute to be false.
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        await process.StandardInput.WriteAsync(input ?? "");
        // Closing stdin gives the child end-of-input. When input is null, nothing is written but
        // stdin is still closed, so a command that reads stdin sees EOF rather than waiting.
        process.StandardInput.Close();
        // The stdout read is started without awaiting while stderr is awaited, so both pipes drain
        // at the same time and the child does not block on a full output buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // On a non-zero exit, the trimmed stderr becomes the message, or the exit code when stderr
        // is blank. Stdout is then discarded.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? $"BMD CLI exit code {process.ExitCode}" : error.Trim());
        return await output;
    }

    [RelayCommand]
    private void OpenCreateDialog()
    {
        // Every create field is reset, including the password, so a reopened dialog starts empty.
        CreateName = CreateBaseUrl = CreateUsername = CreatePassword = CreateMandantNr = "";
        CreateInactive = false;
        ErrorMessage = null;
        IsCreateDialogOpen = true;
    }

    [RelayCommand] private void CloseCreateDialog() => IsCreateDialogOpen = false;

    /// <summary>Creates the connection through the CLI, which keeps the password (given on stdin) in the OS keychain.</summary>
    [RelayCommand]
    private async Task SaveCreate()
    {
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // Values are trimmed but passed even when empty; the CLI decides whether to accept
            // them.
            var args = new List<string> { "connections", "add", "--name", CreateName.Trim(), "--url", CreateBaseUrl.Trim(), "--user", CreateUsername.Trim() };
            // --mandant is added only when a value was typed.
            if (!string.IsNullOrWhiteSpace(CreateMandantNr)) args.AddRange(new[] { "--mandant", CreateMandantNr.Trim() });
            if (CreateInactive) args.Add("--inactive");
            // The password goes through stdin rather than the argument list, so it does not appear
            // among the process arguments.
            await RunCli(CreatePassword, args.ToArray());
            // Cleared only after the CLI succeeds. On failure the dialog stays open with the
            // password kept for a retry.
            CreatePassword = "";
            IsCreateDialogOpen = false;
            await Refresh();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        IsSaving = false;
    }

    [RelayCommand]
    private async Task TestConnection(BmdConnection connection)
    {
        try
        {
            // The reply must be a JSON object with "ok" and "message".
            var result = JObject.Parse(await RunCli(null, "test", "--name", connection.Name));
            // Refresh runs first because it resets ErrorMessage to null. The failure text is
            // therefore set after it, and a missing or false "ok" counts as failure.
            await Refresh();
            if (result.Value<bool>("ok") != true) ErrorMessage = $"{connection.Name}: {result.Value<string>("message")}";
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    [RelayCommand]
    private async Task OpenConfigDialog(BmdConnection connection)
    {
        ConfigTargetConnection = connection;
        ConfigError = null;
        ConfigExtractors.Clear();
        ConfigAliases.Clear();
        // The dialog opens before loading so it can show the loading state. The collections were
        // cleared first so another connection's entries never appear.
        IsConfigDialogOpen = true;
        IsLoadingConfig = true;
        try
        {
            var config = JObject.Parse(await RunCli(null, "config", "get", "--name", connection.Name));
            // Both "extractors" and "aliases" must be present. A missing key throws, and the
            // exception lands in ConfigError with the lists possibly half filled.
            foreach (var extractor in config["extractors"]!.ToObject<List<BmdExtractorEditor>>()!)
                ConfigExtractors.Add(extractor);
            foreach (var alias in config["aliases"]!.ToObject<List<BmdAliasEditor>>()!)
                ConfigAliases.Add(alias);
        }
        catch (Exception ex) { ConfigError = ex.Message; }
        IsLoadingConfig = false;
    }

    [RelayCommand]
    private async Task SaveConfig()
    {
        // Without a target connection there is nothing to save to.
        if (ConfigTargetConnection is null) return;
        IsSavingConfig = true;
        ConfigError = null;
        try
        {
            // The camel-case resolver writes property names in camelCase, matching the
            // "extractors" and "aliases" keys read in OpenConfigDialog. The dialog closes only
            // when the CLI succeeds.
            await RunCli(JsonConvert.SerializeObject(new { extractors = ConfigExtractors, aliases = ConfigAliases },
                new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver() }), "config", "set", "--name", ConfigTargetConnection.Name);
            IsConfigDialogOpen = false;
        }
        catch (Exception ex) { ConfigError = ex.Message; }
        IsSavingConfig = false;
    }
    [RelayCommand] private void CloseConfigDialog() => IsConfigDialogOpen = false;
    /// <summary>
    /// Adds an empty row that is edited in place. It reaches the CLI only through SaveConfig.
    /// </summary>
    [RelayCommand] private void AddAlias() => ConfigAliases.Add(new BmdAliasEditor());
    [RelayCommand] private void RemoveAlias(BmdAliasEditor alias) => ConfigAliases.Remove(alias);

    [RelayCommand]
    private async Task OpenHistoryDialog(BmdConnection connection)
    {
        HistoryTargetConnection = connection;
        HistoryError = null;
        HistoryLogs.Clear();
        IsHistoryDialogOpen = true;
        IsLoadingHistory = true;
        try
        {
            // Expects a JSON array; "--limit 50" caps how many entries the CLI is asked for.
            foreach (var log in JsonConvert.DeserializeObject<List<BmdSyncLog>>(await RunCli(null, "history", "--name", connection.Name, "--limit", "50"))!)
                HistoryLogs.Add(log);
        }
        catch (Exception ex) { HistoryError = ex.Message; }
        IsLoadingHistory = false;
    }
    [RelayCommand] private void CloseHistoryDialog() => IsHistoryDialogOpen = false;

    [RelayCommand]
    private async Task RunExtract()
    {
        // Without a target connection nothing runs; the dialog sets the target when it opens.
        if (ExtractTargetConnection is null) return;
        IsExtracting = true;
        ExtractResultMessage = null;
        // Shown while the run lasts, for example "CRM customers: Main…", and cleared at the end.
        ExtractStatusText = $"{ExtractTarget}: {ExtractTargetConnection.Name}…";
        try
        {
            var args = new List<string> { "extract", "--name", ExtractTargetConnection.Name, "--target", ExtractTarget, "--limit", ((int)(ExtractLimit ?? 100)).ToString() };
            // --kind is passed only for the CRM customers target and only when a kind was chosen.
            if (ExtractKindVisible && ExtractKind is not null) args.AddRange(new[] { "--kind", ExtractKind.ToString()! });
            if (!string.IsNullOrWhiteSpace(ExtractQuery)) args.AddRange(new[] { "--search", ExtractQuery.Trim() });
            // The headless flag defaults to on.
            if (ExtractHeadless) args.Add("--headless");
            var result = JObject.Parse(await RunCli(null, args.ToArray()));
            // Expects {"items":n,"file":path}. For example, {"items":42,"file":"out.json"} shows
            // "42 records → out.json". Errors are written to the same property, so one line shows
            // either result.
            ExtractResultMessage = $"{result.Value<int>("items")} records → {result.Value<string>("file")}";
        }
        catch (Exception ex) { ExtractResultMessage = ex.Message; }
        IsExtracting = false;
        ExtractStatusText = "";
    }
    [RelayCommand] private void CloseExtractDialog() => IsExtractDialogOpen = false;

    [RelayCommand]
    private void OpenExtractDialog(BmdConnection connection)
    {
        // Limit, query, kind and target are kept from the last run; only the old result message is
        // cleared.
        ExtractTargetConnection = connection;
        ExtractResultMessage = null;
        IsExtractDialogOpen = true;
    }

    [RelayCommand]
    private async Task DeleteConnection(BmdConnection connection)
    {
        try
        {
            await RunCli(null, "connections", "delete", "--name", connection.Name);
            // The list is reloaded from the CLI. On failure it is left unchanged and the error is
            // shown.
            await Refresh();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }
}
