/*
 * Runs the app's MCP server and client from the headless app's shared service container and checks
 * them end to end against the real bridge process. EnableServer points the server's client-config
 * folder at a per-test temp folder, picks a free port, toggles the server on through the main view
 * model and returns the single JSON config the server wrote there. Bridge launches the bridge with
 * that file, sends request lines and parses each stdout line as JSON. Client tests add servers
 * through McpClientService or the view model's commands and read back statuses, removing in each
 * test whatever that test added.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Models.Mcp;
using Synenia.App.Core.Services;

namespace Synenia.Tests;

/// <summary>The app's MCP server reached through the stdio bridge, and the MCP client connecting to that bridge.</summary>
public sealed class McpTests : IDisposable
{
    /// <summary>
    /// This folder is both where the server writes its client config and the path that list_files
    /// is asked to list.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mcp-tests").FullName;
    // Resolved on first use, so a test can leave a servers file behind before the app reads it.
    private MainWindowViewModel _vm => HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
    private McpServerService _server => HeadlessApp.Services.GetRequiredService<McpServerService>();
    private McpClientService _client => HeadlessApp.Services.GetRequiredService<McpClientService>();

    /// <summary>
    /// The server is switched off even when a test fails before doing so, because the view model is
    /// shared with later tests.
    /// </summary>
    public void Dispose()
    {
        _vm.McpServerEnabled = false;
        Directory.Delete(_dir, recursive: true);
    }

    [AvaloniaFact]
    public async Task Saved_servers_are_listed_in_the_settings_at_start_while_the_client_is_off()
    {
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        // With the client switched off, the listed row can only come from the saved file and not
        // from a live connection.
        config.McpClientEnabled = false;
        // An earlier run saved a server to mcp_servers.json.
        await new McpClientService(config).AddServerAsync("saved", new McpClientServerEntry { Enabled = false, Command = "true" });
        // A separate McpClientService instance writes the file before the container's view model
        // is first resolved. The finally removes the entry through the container's instance, so
        // later tests start without it.
        try
        {
            var window = SettingsDefectsTests.OpenSettings(SettingsCategory.McpServers);
            var list = window.GetVisualDescendants().OfType<ItemsControl>().Single(i => i.Name == "McpServerList");
            Assert.Equal("saved", Assert.Single(list.Items.Cast<McpClientServerStatus>()).Name);
            window.Close();
        }
        finally
        {
            await _client.RemoveServerAsync("saved");
        }
    }

    [AvaloniaFact]
    public async Task Enabling_the_server_writes_the_config_and_the_bridge_answers_with_the_app_tools()
    {
        var config = EnableServer();
        // The status text carries the chosen port and a tool count of 6, the same count the client
        // test expects through the bridge.
        Assert.Equal($"Laeuft auf localhost:{_server.Port} (6 Tools)", _vm.McpServerStatus);

        // Three requests go through one bridge run: initialize, tools/list, and a tools/call of
        // list_files on the test folder. The answers come back one per line, in request order.
        var lines = await Bridge(config,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18"}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 3, method = "tools/call", @params = new { name = "list_files", arguments = new { path = _dir } } }));

        Assert.Equal("2025-06-18", lines[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        // The tool names must match the server's own definitions, in the same order.
        Assert.Equal(_server.GetToolDefinitions().Select(t => t.Name),
            lines[1].GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // The folder holds only the config file, so the first text content that list_files returns
        // is that file's name.
        Assert.Equal(Path.GetFileName(config), lines[2].GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString());

        // The same file with another token: the bridge still starts, and each request gets an error envelope.
        var wrong = Path.Combine(_dir, "wrong.txt");
        // The copy is the original text with the token's value, read from the parsed JSON, swapped
        // for "wrong".
        var text = File.ReadAllText(config);
        File.WriteAllText(wrong, text.Replace(JsonDocument.Parse(text).RootElement.GetProperty("token").GetString()!, "wrong"));
        // Bridge asserts exit code 0, so a refused token must not stop the bridge. The one request
        // gets an error envelope with id 4 and an HTTP 401 message.
        var refused = Assert.Single(await Bridge(wrong, """{"jsonrpc":"2.0","id":4,"method":"tools/list"}"""));
        Assert.Equal(4, refused.GetProperty("id").GetInt32());
        Assert.StartsWith("HTTP 401", refused.GetProperty("error").GetProperty("message").GetString());

        // Switching the server off must delete the config file it wrote.
        _vm.McpServerEnabled = false;
        Assert.False(File.Exists(config));
    }

    [AvaloniaFact]
    public async Task A_stdio_server_added_in_the_settings_shows_connected_with_its_tool_count_and_removing_drops_it()
    {
        var config = EnableServer();

        // These are the same commands the settings form drives. The args are given as one
        // comma-separated string: the dll path, --config and the config path.
        _vm.McpClientShowAddLocalCommand.Execute(null);
        _vm.McpNewServerName = "bridge";
        _vm.McpNewServerCommand = "dotnet";
        _vm.McpNewServerArgs = $"{typeof(Synenia.Mcp.Stdio.Program).Assembly.Location}, --config, {config}";
        await _vm.McpClientSaveLocalCommand.ExecuteAsync(null);

        // Once saved, the client has started the bridge and connected through it, so the row shows
        // Connected and the server's six tools.
        var row = Assert.Single(_vm.McpClientServers, s => s.Name == "bridge");
        Assert.Equal(McpClientConnectionStatus.Connected, row.Status);
        Assert.Equal(6, row.ToolCount);

        // Removing must drop both the live status row and the saved config entry.
        await _client.RemoveServerAsync("bridge");
        Assert.DoesNotContain(_client.GetServerStatuses(), s => s.Name == "bridge");
        Assert.False(_client.GetConfigEntries().ContainsKey("bridge"));
    }

    [AvaloniaFact]
    public async Task A_server_whose_command_cannot_start_shows_the_error()
    {
        // No file exists at this path in the temp folder, so starting the command fails.
        await _client.AddServerAsync("missing", new McpClientServerEntry { Command = Path.Combine(_dir, "no-such-server") });

        var status = Assert.Single(_client.GetServerStatuses(), s => s.Name == "missing");
        Assert.Equal(McpClientConnectionStatus.Error, status.Status);
        // Only a non-empty message is required, whatever its text.
        Assert.NotEmpty(status.ErrorMessage!);
        await _client.RemoveServerAsync("missing");
    }

    /// <summary>Points the server's config folder and port at the test's own, switches it on as the Settings toggle does, and returns the config file.</summary>
    private string EnableServer()
    {
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        // The folder setting is changed before the server is switched on.
        config.UpdateSetting("Mcp:ClientConfigDir", _dir);
        _vm.McpServerPort = OllamaManagementTests.FreePort().ToString();
        // Switching off and then on forces a fresh start with the new port and folder, even if an
        // earlier test left the server on.
        _vm.McpServerEnabled = false;
        _vm.McpServerEnabled = true;
        return Assert.Single(Directory.GetFiles(_dir, "*.json"));
    }

    /// <summary>
    /// Stdout is read only after all requests are written and stdin is closed, and stderr is not
    /// redirected. The requests are joined with \n and end with a final \n, so each one is a
    /// complete line. Output is split on \n with empty entries dropped, and every remaining line
    /// must parse as JSON.
    /// </summary>
    private static async Task<List<JsonElement>> Bridge(string config, params string[] requests)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var a in new[] { typeof(Synenia.Mcp.Stdio.Program).Assembly.Location, "--config", config }) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        await process.StandardInput.WriteAsync(string.Join('\n', requests) + "\n");
        process.StandardInput.Close();
        var stdout = await process.StandardOutput.ReadToEndAsync();
        // The 60-second token makes the wait throw rather than hang if the bridge never exits.
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        Assert.Equal(0, process.ExitCode);
        return stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }
}
