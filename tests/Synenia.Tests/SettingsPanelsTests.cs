/*
 * Exercises the view models behind several Settings panels directly, without a window, against
 * local servers and temporary files. Most tests change a setting through a command on the shared
 * instance from HeadlessApp.Services. They then build a new view model over a new
 * ConfigurationService to show the change was stored the way a restart would read it. Servers from
 * the LlmStub, MailStub and OllamaStub namespaces are started locally, and some are disposed
 * mid-test to drive the error paths.
 */
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using LlmStub;
using MailStub;
using Synenia.App.Core.Models.Integrations;
using OllamaStub;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Knowledge;
using Synenia.App.Core.Services.RestApi;
using Synenia.App.Core.Services.Vault;
using Synenia.App.Core.ViewModels;

namespace Synenia.Tests;

public class SettingsPanelsTests
{
    [AvaloniaFact]
    public void Ignored_folder_and_sandbox_domain_are_added_and_removed_across_a_restart()
    {
        // Both come from the provider, so the changes land on the shared instances.
        var knowledge = HeadlessApp.Services.GetRequiredService<KnowledgeSettings>();
        var sandbox = HeadlessApp.Services.GetRequiredService<SandboxSettingsViewModel>();
        // The value has surrounding spaces; the check below finds it as "scratch", so adding trims
        // it.
        knowledge.NewIgnoredDir = " scratch ";
        knowledge.AddIgnoredDirCommand.Execute(null);
        sandbox.NewDomain = "example.org";
        sandbox.AddAllowedDomainCommand.Execute(null);

        // New view models over a new ConfigurationService read from storage, so the check covers
        // what was saved rather than the in-memory lists.
        var config = new ConfigurationService();
        Assert.Contains("scratch", new KnowledgeSettings(config).IgnoredDirs);
        Assert.Contains("example.org", new SandboxSettingsViewModel(config).AllowedDomains);

        // The remove commands take the item itself as their parameter.
        knowledge.RemoveIgnoredDirCommand.Execute("scratch");
        sandbox.RemoveAllowedDomainCommand.Execute("example.org");
        config = new ConfigurationService();
        Assert.DoesNotContain("scratch", new KnowledgeSettings(config).IgnoredDirs);
        Assert.DoesNotContain("example.org", new SandboxSettingsViewModel(config).AllowedDomains);
    }

    [AvaloniaFact]
    public async Task OpenApi_import_appends_or_replaces_the_api_list()
    {
        var spec = Path.Combine(Directory.CreateTempSubdirectory("settings-openapi-").FullName, "pets.json");
        // The spec has one server and three operations: one with a summary, one with only an
        // operationId and one with neither.
        File.WriteAllText(spec, """
            {"openapi":"3.0.0","info":{"title":"Pets"},"servers":[{"url":"https://pets.example/v1"}],
             "paths":{"/pets":{"get":{"operationId":"listPets","summary":"List pets"},"post":{"operationId":"addPet"}},
                      "/pets/{id}":{"delete":{}}}}
            """);
        var importer = HeadlessApp.Services.GetRequiredService<OpenApiImportService>();
        var apis = HeadlessApp.Services.GetRequiredService<RestApiSettingsViewModel>();

        var result = await importer.ImportAsync(spec);
        // Replace and then append add the same three entries twice, giving six.
        await apis.AppendImportedAsync(result, replaceExisting: true);
        await apis.AppendImportedAsync(result, replaceExisting: false);

        var stored = new RestApiSettingsViewModel(new ConfigurationService()).Apis;
        Assert.Equal(6, stored.Count);
        // Names fall back in order: "List pets" from the summary, "addPet" from the operationId,
        // and "DELETE /pets/{id}" from method and path when both are missing.
        Assert.Equal(["List pets", "addPet", "DELETE /pets/{id}"], stored.Take(3).Select(a => a.Name));
        // Every entry takes the spec's single server URL as its base.
        Assert.All(stored, a => Assert.Equal("https://pets.example/v1", a.BaseUrl));
        // StatusText must mention a 3, the size of the last import.
        Assert.Contains("3", apis.StatusText);

        // A further replace drops all six entries and leaves only the three just imported.
        await apis.AppendImportedAsync(result, replaceExisting: true);
        Assert.Equal(3, new RestApiSettingsViewModel(new ConfigurationService()).Apis.Count);
    }

    [AvaloniaFact]
    public async Task Ollama_probe_runs_when_the_category_opens_and_reports_the_stand_ins_models_or_an_error()
    {
        // A folder llama3 holding a file 8b is reported by the server as the model "llama3:8b".
        var models = Directory.CreateTempSubdirectory("settings-ollama-").FullName;
        Directory.CreateDirectory(Path.Combine(models, "llama3"));
        File.WriteAllText(Path.Combine(models, "llama3", "8b"), "weights");
        var port = OllamaManagementTests.FreePort();
        var vm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>();
        var ollama = vm.OllamaSettings;
        var server = new OllamaStubServer(port, models);
        server.Start();
        var previous = ollama.Url;
        ollama.Url = server.BaseUrl;
        // Setting General and then Ollama makes the category actually change even if Ollama was
        // active, and that change starts the probe.
        vm.Settings.ActiveCategory = SettingsCategory.General;
        vm.Settings.ActiveCategory = SettingsCategory.Ollama;
        await SettingsTests.WaitForAsync(() => !ollama.IsProbing);
        // StatusText is the failure message, so an unreachable server shows why.
        Assert.True(ollama.IsReachable, ollama.StatusText);
        Assert.Equal(["llama3:8b"], ollama.Models);
        Assert.Equal(OllamaStubServer.Version, ollama.Version);

        // With the server disposed, the manual probe must report an error and clear the model
        // list.
        server.Dispose();
        await ollama.ProbeCommand.ExecuteAsync(null);
        Assert.False(ollama.IsReachable);
        Assert.StartsWith("Error", ollama.StatusText);
        Assert.Empty(ollama.Models);
        ollama.Url = previous;
    }

    [AvaloniaFact]
    public async Task Llm_model_rows_come_from_the_configured_provider()
    {
        var data = Directory.CreateTempSubdirectory("settings-llm-").FullName;
        // Each line of models.txt is expected back as one model row, in the same order.
        File.WriteAllLines(Path.Combine(data, "models.txt"), ["alpha-1", "beta-2"]);
        using var server = new LlmStubServer(OllamaManagementTests.FreePort(), data);
        server.Start();
        var llm = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>().LlmSettings;
        var previous = llm.BaseUrl;
        try
        {
            llm.BaseUrl = server.BaseUrl;
            await llm.RefreshModelsCommand.ExecuteAsync(null);
            Assert.Equal(["alpha-1", "beta-2"], llm.Models.Select(m => m.DisplayName));
        }
        finally { llm.BaseUrl = previous; }
    }

    [AvaloniaFact]
    public async Task Email_index_counts_an_accounts_mail_on_reindex_and_keeps_the_error_of_a_failed_run()
    {
        var data = Directory.CreateTempSubdirectory("settings-mail-").FullName;
        // Sample mail is copied from the test output folder into a temp folder for the server to
        // work on.
        var sample = Path.Combine(AppContext.BaseDirectory, "maildata");
        foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(data, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The IMAP and SMTP ports are read back from the server after Start for the account
        // settings.
        var server = new MailStubServer(data, 0, 0);
        server.Start();
        // The account is added through the mail view model, and RefreshCommand then makes the
        // email index list it.
        await HeadlessApp.Services.GetRequiredService<MailViewModel>().Accounts.AddImapAsync("Alice", "alice@example.test", "secret",
            new ImapConfig("127.0.0.1", server.ImapPort, false, "127.0.0.1", server.SmtpPort, false));
        var rag = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>().EmailRag;
        rag.RefreshCommand.Execute(null);
        EmailRagAccount Alice() => rag.Accounts.Single(a => a.AccountId == "alice@example.test");

        await rag.ReindexAccountCommand.ExecuteAsync(Alice());
        // Two messages are expected from the copied sample data.
        Assert.Equal(2, Alice().MessageCount);
        Assert.NotNull(Alice().UpToDate);
        Assert.False(Alice().HasError, Alice().LastError);

        server.Dispose();
        // With the server gone the reindex fails; HasError must be set and LastSynced must not be
        // null.
        await rag.ReindexAccountCommand.ExecuteAsync(Alice());
        Assert.True(Alice().HasError);
        Assert.NotNull(Alice().LastSynced);
    }


    [AvaloniaFact]
    public void Agent_bridge_installs_its_entry_into_a_config_file_and_keeps_the_others()
    {
        // A temporary folder is passed as the home directory, so only files under it are read and
        // written.
        var home = Directory.CreateTempSubdirectory("settings-home-").FullName;
        var cursorConfig = Path.Combine(home, ".cursor", "mcp.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cursorConfig)!);
        // The existing config has another server entry and an unrelated top-level key, and both
        // must survive the install.
        File.WriteAllText(cursorConfig, """{"mcpServers":{"other":{"command":"x"}},"theme":"dark"}""");
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        var vault = HeadlessApp.Services.GetRequiredService<VaultLifecycleService>();

        // The card is matched by its config path, .cursor/mcp.json under the given home.
        var card = new AgentBridgeViewModel(config, vault, home).Cards.Single(c => c.ConfigFilePath == cursorConfig);
        Assert.False(card.SyneniaEntryPresent);
        card.InstallCommand.Execute(null);

        var written = JsonNode.Parse(File.ReadAllText(cursorConfig))!;
        Assert.Equal("synenia-mcp-stdio", written["mcpServers"]!["synenia"]!["command"]!.GetValue<string>());
        Assert.NotNull(written["mcpServers"]!["other"]);
        Assert.Equal("dark", written["theme"]!.GetValue<string>());
        // A new view model reads the file again and now finds the entry.
        Assert.True(new AgentBridgeViewModel(config, vault, home).Cards.Single(c => c.ConfigFilePath == cursorConfig).SyneniaEntryPresent);
    }
}
