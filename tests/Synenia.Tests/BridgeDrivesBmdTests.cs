/*
 * Drives three feature pages through their view models in a headless window, using the app's
 * shared service provider. Network drives sync a temp share with folder and extension filters. A
 * bridge connection runs against the BridgeAgentStub agent. BMD connections run against the
 * BmdCliStub command line tool. Settings are changed through ConfigurationService, and names carry
 * a Guid so each test finds its own entry among those that earlier tests left in the shared data
 * folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;

namespace Synenia.Tests;

/// <summary>Network drives, bridge connections and BMD pages, through the app's own view models.</summary>
public class BridgeDrivesBmdTests
{
    [AvaloniaFact]
    public async Task Network_drive_sync_copies_only_chosen_extensions_from_chosen_folders()
    {
        var vm = HeadlessApp.Services.GetRequiredService<NetworkDrivesViewModel>();
        var window = new Window { Content = new NetworkDrivesPage { DataContext = vm } };
        window.Show();
        var share = Directory.CreateTempSubdirectory("synenia-share-").FullName;
        // Of these four files, only a.pdf and sub/c.PDF may be copied. b.txt fails the extension
        // filter and skip/d.pdf is in an unticked folder, which gives the count of 2 checked
        // below.
        foreach (var f in new[] { "a.pdf", "b.txt", "sub/c.PDF", "skip/d.pdf" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(share, f))!);
            File.WriteAllText(Path.Combine(share, f), f);
        }

        vm.OpenAddDialogCommand.Execute(null);
        vm.NewDriveLabel = "Share " + Guid.NewGuid().ToString("N");
        vm.NewDrivePath = share;
        // Runs after NewDrivePath is set, since the folder list it fills must contain the share's
        // subfolders, such as skip.
        vm.LoadFoldersCommand.Execute(null);
        vm.Folders.Single(f => f.Name == "skip").IsSelected = false;
        // The extension is given in upper case, yet a.pdf must still be copied, so the match
        // ignores case.
        vm.NewFileExtension = "PDF";
        vm.AddFileExtensionCommand.Execute(null);
        vm.AddDriveCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Takes the last entry in Drives as the new drive, so adding a drive must append it.
        var drive = vm.Drives.Last();
        await vm.StartSyncCommand.ExecuteAsync(drive);

        Assert.Equal(2, drive.TotalFilesIndexed);
        Assert.Contains("2", drive.DisplaySyncStatus);
        Assert.True(File.Exists(Path.Combine(drive.LocalFolder, "a.pdf")));
        Assert.True(File.Exists(Path.Combine(drive.LocalFolder, "sub", "c.PDF")));
        Assert.False(File.Exists(Path.Combine(drive.LocalFolder, "b.txt")));
        Assert.False(Directory.Exists(Path.Combine(drive.LocalFolder, "skip")));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Bridge_connection_runs_its_agent_answers_the_test_and_new_keys_change_the_config()
    {
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        var downloads = Directory.CreateTempSubdirectory("synenia-downloads-").FullName;
        // Both settings are written before the view model is resolved. The agent is the
        // BridgeAgentStub assembly from the test output folder.
        config.UpdateSetting("Bridge:AgentPath", Path.Combine(AppContext.BaseDirectory, "BridgeAgentStub.dll"));
        config.UpdateSetting("Bridge:DownloadFolder", downloads);
        var vm = HeadlessApp.Services.GetRequiredService<BridgeConnectionsViewModel>();
        var window = new Window { Content = new BridgeConnectionsPage { DataContext = vm } };
        window.Show();
        await vm.InitializeCommand.ExecuteAsync(null);
        vm.OpenCreateDialogCommand.Execute(null);
        vm.DialogName = "Production DB";
        vm.SaveConnectionCommand.Execute(null);
        var connection = vm.Connections.Last();
        try
        {
            await vm.DownloadConfigCommand.ExecuteAsync(connection);
            // DownloadConfig leaves the path of the file it wrote in StatusMessage, which is read
            // back here.
            var first = File.ReadAllText(vm.StatusMessage!);
            Assert.Contains(connection.ClientId, first);
            Assert.Contains(connection.ApiKey, first);

            await vm.OpenAgentConfigForConnectionCommand.ExecuteAsync(connection);
            Assert.Equal(L.GetString("Bridge_Connected"), connection.AgentStatus);
            await vm.TestConnectionCommand.ExecuteAsync(connection);
            await vm.ShowQueryLogsCommand.ExecuteAsync(connection);
            Dispatcher.UIThread.RunJobs();
            var log = Assert.Single(vm.QueryLogs);
            // The test query must be logged as type TEST, with no error and one result row.
            Assert.Equal(("TEST", null, 1), (log.QueryType, log.ErrorMessage, log.ResultRows));

            await vm.RegenerateKeysCommand.ExecuteAsync(connection);
            await vm.DownloadConfigCommand.ExecuteAsync(connection);
            // The new keys must change the downloaded config file, compared with the first
            // download.
            Assert.NotEqual(first, File.ReadAllText(vm.StatusMessage!));
            // The running agent still holds the old keys, so it refuses the test until restarted.
            await vm.TestConnectionCommand.ExecuteAsync(connection);
            // The counters cover both tests: two queries, one of them failed.
            Assert.Equal((2, 1), (connection.TotalQueries, connection.FailedQueries));
        }
        finally
        {
            // Stopping in finally ends the agent started by OpenAgentConfigForConnection even when
            // an assertion fails. Afterwards AgentStatus must read Bridge_Stopped.
            vm.StopAgentForConnectionCommand.Execute(connection);
            window.Close();
        }
        Assert.Equal(L.GetString("Bridge_Stopped"), connection.AgentStatus);
    }

    [AvaloniaFact]
    public async Task Bmd_connection_created_through_the_cli_extracts_five_customers_into_its_history()
    {
        // Points the BMD command line at the BmdCliStub assembly from the test output folder. This
        // must happen before the view model runs any command.
        HeadlessApp.Services.GetRequiredService<ConfigurationService>().UpdateSetting("Bmd:CliPath", Path.Combine(AppContext.BaseDirectory, "BmdCliStub.dll"));
        var vm = HeadlessApp.Services.GetRequiredService<BmdViewModel>();
        var window = new Window { Content = new BmdPage { DataContext = vm } };
        window.Show();
        await vm.InitializeCommand.ExecuteAsync(null);
        var name = "Acme " + Guid.NewGuid().ToString("N");
        vm.OpenCreateDialogCommand.Execute(null);
        (vm.CreateName, vm.CreateBaseUrl, vm.CreateUsername) = (name, "https://tenant.example/bmdweb2/", "m.mustermann");
        await vm.SaveCreateCommand.ExecuteAsync(null);
        // The CLI refuses a connection without a password, and the dialog shows why.
        Assert.True(vm.IsCreateDialogOpen);
        Assert.Contains("password", vm.ErrorMessage);
        vm.CreatePassword = "secret";
        await vm.SaveCreateCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        var connection = vm.Connections.Single(c => c.Name == name);

        await vm.TestConnectionCommand.ExecuteAsync(connection);
        Assert.StartsWith("OK", vm.Connections.Single(c => c.Name == name).LastTestStatus);
        await vm.OpenConfigDialogCommand.ExecuteAsync(connection);
        // Renames the alias of the Firma column, which must then appear as the quoted key "firm"
        // in the extract output.
        vm.ConfigAliases.Single(a => a.Header == "Firma").Alias = "firm";
        await vm.SaveConfigCommand.ExecuteAsync(null);
        vm.OpenExtractDialogCommand.Execute(connection);
        (vm.ExtractKind, vm.ExtractLimit) = ("Kunden", 5);
        await vm.RunExtractCommand.ExecuteAsync(null);
        // ExtractResultMessage must end with "→ " followed by the output file path. The split
        // takes the part after the arrow, so this test depends on the message format.
        Assert.Contains("\"firm\"", File.ReadAllText(vm.ExtractResultMessage!.Split("→ ")[1]));
        await vm.OpenHistoryDialogCommand.ExecuteAsync(connection);
        Dispatcher.UIThread.RunJobs();
        var run = Assert.Single(vm.HistoryLogs);
        // The history must show one run with five Kunden items, matching ExtractLimit.
        Assert.Equal(("Kunden", 5), (run.EntityType, run.ItemsOk));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Network_drive_with_every_folder_unticked_syncs_only_the_top_level_files()
    {
        var vm = HeadlessApp.Services.GetRequiredService<NetworkDrivesViewModel>();
        var window = new Window { Content = new NetworkDrivesPage { DataContext = vm } };
        window.Show();
        var share = Directory.CreateTempSubdirectory("synenia-share-").FullName;
        foreach (var f in new[] { "top.txt", "one/a.txt", "two/b.txt" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(share, f))!);
            File.WriteAllText(Path.Combine(share, f), f);
        }
        // Sends an Enter key-down to the first visible button bound to the command, instead of
        // calling the command. This also checks that each step's button is shown and wired. Jobs
        // are run afterwards so the dialog's state updates before the next step.
        void Click(System.Windows.Input.ICommand command)
        {
            window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.Command == command).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            Dispatcher.UIThread.RunJobs();
        }

        Click(vm.OpenAddDialogCommand);
        vm.NewDriveLabel = "Share " + Guid.NewGuid().ToString("N");
        vm.NewDrivePath = share;
        Click(vm.LoadFoldersCommand);
        Click(vm.DeselectAllFoldersCommand);
        // Exactly two checkboxes may be visible, one for each subfolder of the share, and both
        // must be unticked.
        Assert.Equal([false, false], window.GetVisualDescendants().OfType<CheckBox>().Where(c => c.IsEffectivelyVisible).Select(c => c.IsChecked));
        Click(vm.AddDriveCommand);
        var drive = vm.Drives.Last();
        await vm.StartSyncCommand.ExecuteAsync(drive);

        // With every folder unticked, only top.txt from the share root is copied, so the count is
        // 1 and no subfolder is created.
        Assert.Equal(1, drive.TotalFilesIndexed);
        Assert.True(File.Exists(Path.Combine(drive.LocalFolder, "top.txt")));
        Assert.False(Directory.Exists(Path.Combine(drive.LocalFolder, "one")));
        vm.RemoveDriveCommand.Execute(drive);
        window.Close();
    }
}
