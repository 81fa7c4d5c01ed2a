/*
 * Builds the routines page in code as one scrolling stack: localized texts, a status banner, an
 * IDE picker with a start button, and bound lists for routines, run history, trace steps,
 * credentials, catalog and references. The IDE combo box is registered by name in a scope that is
 * completed at the end. A link click opens a control's Tag through the top level's launcher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Synenia.App.Avalonia.Views.Pages;

/// <summary>Routines page layout: banner, IDE picker with Start, routine status list and catalog.</summary>
public partial class RoutinesPage
{
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        var ideDropdown = new ComboBox { Name = "SelectIdeDropdown", MinWidth = 200 };
        ideDropdown.Bind(ItemsControl.ItemsSourceProperty, new Binding("DetectedIdes"));
        nameScope.Register(ideDropdown.Name, ideDropdown);
        var start = new Button { Content = "Start deploy" };
        start.Classes.Add("SyneniaPrimary");
        start.Click += OnStartClicked;

        var banner = new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        banner.Bind(TextBlock.TextProperty, new Binding("StatusBanner"));
        banner.Bind(IsVisibleProperty, new Binding("StatusBanner") { Converter = StringConverters.IsNotNullOrEmpty });

        var empty = RoutinesText("Routines_EmptyTitle", 14);
        empty.Bind(IsVisibleProperty, new Binding("!Routines.Count"));

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(30, 20, 30, 20),
                Children =
                {
                    RoutinesText("Routines_Title", 24),
                    RoutinesText("Routines_Subtitle", 13),
                    banner,
                    new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { ideDropdown, start } },
                    empty,
                    RoutinesList("Routines", BuildRoutineItem),
                    RoutinesText("Routines_History", 16),
                    RoutinesList("RunHistory", BuildRunHistoryRow),
                    RoutinesText("Routines_ViewSteps", 16),
                    RoutinesList("TraceSteps", BuildHistoryStep),
                    RoutinesList("Credentials", BuildCredentialField),
                    RoutinesList("Catalog", BuildCatalogItem),
                    RoutinesList("References", BuildReferenceLink),
                },
            },
        };
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private void OpenReferenceLink_Click(object? sender, RoutedEventArgs e)
    {
        // A Tag that is not a string, or not an absolute URI, is ignored.
        if (sender is not Control { Tag: string url } || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        _ = TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(uri);
    }

    /// <summary>One run of the history: started, status, trigger, IDE and duration.</summary>
    private static Control BuildRunHistoryRow()
    {
        var text = new TextBlock { FontSize = 12 };
        // Joins five values with middle dots, giving for example start time · status · trigger ·
        // IDE · duration.
        text.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0} · {1} · {2} · {3} · {4}",
            Bindings = { new Binding("StartedAtDisplay"), new Binding("StatusDisplay"), new Binding("Run.Trigger"), new Binding("Run.RunVia"), new Binding("DurationDisplay") },
        });
        return text;
    }

    private static TextBlock RoutinesText(string key, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new DynamicResourceExtension(key));
        return text;
    }

    private static ItemsControl RoutinesList(string path, Func<Control> build)
    {
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<object>((_, _) => build()) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(path));
        return list;
    }
}
