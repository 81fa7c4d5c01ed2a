// A2UI example host: renders an A2UI component tree from a JSON file in a window and prints every action it delivers.
//   dotnet run --project examples/A2UIExample [surface.json]
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Synenia.App.Avalonia.Views.Controls.A2UI;
using Synenia.App.Core.Models.A2UI;

AppBuilder.Configure<ExampleApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

class ExampleApp : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Light;
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude((Uri?)null) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)ApplicationLifetime!;
        var file = desktop.Args is [var arg, ..] ? arg : Path.Combine(AppContext.BaseDirectory, "surface.json");
        // The surface: { "root": id, "dataModel": {...}, "components": [ { id, type, props, actions, children } ] }
        var surface = JObject.Parse(File.ReadAllText(file));
        var renderer = new A2UIRendererControl { Margin = new Thickness(20) };
        renderer.ActionDispatched += (name, context) => Console.WriteLine($"action {name} {JsonConvert.SerializeObject(context)}");
        renderer.Render(surface["components"]!.ToObject<List<A2UIComponent>>()!, (string)surface["root"]!, surface["dataModel"] as JObject);
        desktop.MainWindow = new Window { Title = "A2UI example", Width = 560, Height = 620, Content = new ScrollViewer { Content = renderer } };
        base.OnFrameworkInitializationCompleted();
    }
}
