using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views;

/// <summary>
/// The Command Center on its CommandCenterViewModel: the heading, the enabled CLI agents found on this machine (or, with
/// none, a notice whose button opens Settings) and the workspace root. Hosted in the main window's CommandCenterTab and,
/// as CommandCenterPage, on the page tab.
/// </summary>
public class CommandCenterView : UserControl
{
    public CommandCenterView()
    {
        var openSettings = new Button { Classes = { "SyneniaPrimary" } };
        openSettings.Bind(Button.ContentProperty, new DynamicResourceExtension("CommandCenter_NoAgentsOpenSettings"));
        openSettings.Click += (_, _) => (DataContext as CommandCenterViewModel)?.OpenSettings();
        var notice = new Border
        {
            Classes = { "SyneniaCard" },
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { CommandCenterText("CommandCenter_NoAgentsTitle", 16), CommandCenterText("CommandCenter_NoAgentsMessage", 13), openSettings },
            },
        };
        notice.Bind(IsVisibleProperty, new Binding("!CliAgents.Count"));

        var agents = new ItemsControl();
        agents.Bind(ItemsControl.ItemsSourceProperty, new Binding("CliAgents"));
        var workspace = new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        workspace.Bind(TextBlock.TextProperty, new Binding("WorkspaceRoot"));
        workspace.Bind(IsVisibleProperty, new Binding("WorkspaceRoot") { Converter = StringConverters.IsNotNullOrEmpty });

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(30, 20, 30, 20),
                Children = { CommandCenterText("CC_WelcomeTitle", 24), CommandCenterText("CC_WelcomeSubtitle", 13), notice, agents, workspace },
            },
        };
    }

    /// <summary>Shows a routine's run (its trace) on the Routines page, through the routines view model that page uses.</summary>
    public void NavigateToTask(string taskId, string runId) =>
        ((App)Application.Current!).Services!.GetRequiredService<RoutinesViewModel>().ShowRun(taskId, runId);

    private static TextBlock CommandCenterText(string key, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(key));
        return text;
    }
}
