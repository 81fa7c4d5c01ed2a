/*
 * Checks the Ollama management page and view model against an OllamaStubServer on a free port,
 * backed by a temp folder of zero-filled files whose byte sizes show up as the model sizes the
 * tests assert. Each test points ConfigurationService.OllamaUrl at the server and restores the
 * previous URL in finally, because both the service and the view model come from the shared
 * headless container. FreePort is internal so other test classes can pick listener ports with it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using OllamaStub;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;

namespace Synenia.Tests;

public class OllamaManagementTests
{
    [AvaloniaFact]
    public async Task Page_lists_the_stand_ins_models_pulls_a_third_with_progress_and_shows_the_error_once_it_stops()
    {
        var root = Directory.CreateTempSubdirectory("ollama-").FullName;
        // 3 << 20 is 3 × 1,048,576 = 3,145,728 bytes. The mistral file of 2 << 20 bytes must show
        // as "2 MB" on the page.
        Write(root, "models/llama3/latest", 3 << 20);
        Write(root, "models/mistral/7b", 2 << 20);
        // Files under library are not among the served models until pulled. After the pull,
        // qwen2.5 is listed at 5 MB.
        Write(root, "library/qwen2.5/latest", 5 << 20);
        var server = new OllamaStubServer(FreePort(), Path.Combine(root, "models"));
        server.Start();
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        var vm = HeadlessApp.Services.GetRequiredService<OllamaManagementViewModel>();
        var previous = config.OllamaUrl;
        try
        {
            config.OllamaUrl = server.BaseUrl;
            var page = new OllamaManagementPage { DataContext = vm };
            var window = new Window { Content = page };
            window.Show();
            await vm.InitializeCommand.ExecuteAsync(null);
            // RunJobs flushes queued UI-thread work, so the bound TextBlocks hold the loaded list
            // before their texts are read.
            Dispatcher.UIThread.RunJobs();
            var texts = page.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("llama3:latest", texts);
            Assert.Contains("2 MB", texts);

            var progress = new List<double>();
            // Records every PullProgress change. The pull must raise exactly ten, the last at 100.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.PullProgress)) progress.Add(vm.PullProgress); };
            await vm.PullModelCommand.ExecuteAsync("qwen2.5");
            Assert.Equal(["llama3:latest", "mistral:7b", "qwen2.5:latest"], vm.InstalledModels.Select(m => m.Name));
            Assert.Equal("5 MB", vm.InstalledModels[2].SizeDisplay);
            Assert.Equal(10, progress.Count);
            Assert.Equal(100, progress[^1]);
            Assert.Equal("qwen2.5 pulled.", vm.StatusMessage);

            // The server's error text must reach the status message after the "Pull of … failed: "
            // prefix.
            await vm.PullModelCommand.ExecuteAsync("nosuchmodel");
            Assert.Equal("Pull of nosuchmodel failed: pull model manifest: file does not exist", vm.StatusMessage);

            // With the server stopped, the refresh cannot connect. The finally calls Dispose a
            // second time.
            server.Dispose();
            await vm.RefreshCommand.ExecuteAsync(null);
            Assert.False(vm.IsConnected);
            Assert.Equal($"Ollama is not reachable at {server.BaseUrl}.", vm.StatusMessage);
            window.Close();
        }
        finally
        {
            server.Dispose();
            config.OllamaUrl = previous;
        }
    }

    [AvaloniaFact]
    public async Task Keep_alive_goes_to_the_loaded_models_and_create_makes_a_quantized_copy()
    {
        var root = Directory.CreateTempSubdirectory("ollama-").FullName;
        // A 1600-byte model. The quantized copy is expected to be listed at 450.
        Write(root, "models/llama3/latest", 1600);
        using var server = new OllamaStubServer(FreePort(), Path.Combine(root, "models"));
        server.Start();
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        var vm = HeadlessApp.Services.GetRequiredService<OllamaManagementViewModel>();
        var previous = config.OllamaUrl;
        try
        {
            config.OllamaUrl = server.BaseUrl;
            using var http = new HttpClient();
            // A chat has loaded the model for the default five minutes.
            (await http.PostAsJsonAsync($"{server.BaseUrl}/api/generate", new { model = "llama3" })).Dispose();
            await vm.InitializeCommand.ExecuteAsync(null);
            Assert.Equal(["llama3:latest"], vm.ActiveModels.Select(m => m.Name));

            // A keep-alive of -1 must make /api/ps report an expiry in DateTime.MaxValue's year,
            // 9999.
            await vm.SetKeepAliveCommand.ExecuteAsync("-1");
            var ps = await http.GetFromJsonAsync<JsonElement>($"{server.BaseUrl}/api/ps");
            Assert.Equal(DateTime.MaxValue.Year, ps.GetProperty("models")[0].GetProperty("expires_at").GetDateTime().Year);

            vm.CreateFromModel = vm.InstalledModels[0];
            vm.CreateModelName = "llama3-small";
            vm.CreateQuantize = "q4_K_M";
            await vm.CreateModelCommand.ExecuteAsync(null);
            Assert.Contains(new OllamaModelItem("llama3-small:latest", 450), vm.InstalledModels);

            // An unknown quantization type must fail, with the server's message after the model
            // name.
            vm.CreateQuantize = "q3_X";
            await vm.CreateModelCommand.ExecuteAsync(null);
            Assert.Equal("Creating llama3-small failed: unsupported quantization type q3_X", vm.StatusMessage);
        }
        finally
        {
            config.OllamaUrl = previous;
        }
    }

    /// <summary>
    /// Creates the parent folders as needed and writes size zero bytes; only the file's length
    /// matters.
    /// </summary>
    private static void Write(string root, string relative, int size)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port. The listener is stopped before
    /// returning, so the port is free again for the caller to bind.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
