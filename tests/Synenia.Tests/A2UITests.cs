/*
 * Loads the example surface JSON, renders it with the A2UI renderer in a headless window, and then
 * drives the rendered controls. Typing into the field must write the value to the renderer's data
 * model at form.name. A button click must raise ActionDispatched exactly once, with the submit
 * action and its context. The data grid must show two rows. Dispatcher jobs are run after Show so
 * the visual tree exists before it is searched.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Newtonsoft.Json.Linq;
using Synenia.App.Avalonia.Views.Controls.A2UI;
using Synenia.App.Core.Models.A2UI;

namespace Synenia.Tests;

/// <summary>The A2UI renderer, hosted the way examples/A2UIExample hosts it, on that example's surface.</summary>
public class A2UITests
{
    /// <summary>
    /// Reads the example's own surface file, so editing the example's surface.json changes what
    /// this test checks.
    /// </summary>
    private static string ExampleSurface() => Path.Combine(SettingsTests.RepoRoot, "examples", "A2UIExample", "surface.json");

    [AvaloniaFact]
    public void Example_surface_renders_writes_the_field_to_the_data_model_delivers_the_click_and_shows_table_rows()
    {
        var surface = JObject.Parse(File.ReadAllText(ExampleSurface()));
        var renderer = new A2UIRendererControl();
        var actions = new List<(string Name, Dictionary<string, object?> Context)>();
        renderer.ActionDispatched += (name, context) => actions.Add((name, context));
        renderer.Render(surface["components"]!.ToObject<List<A2UIComponent>>()!, (string)surface["root"]!, surface["dataModel"] as JObject);
        var window = new Window { Content = renderer, Width = 600, Height = 800 };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // The card is found by its shape: the Border whose StackPanel child holds exactly three
        // children. Adding or removing a component in that card breaks this lookup.
        var card = renderer.GetVisualDescendants().OfType<Border>().First(b => b.Child is StackPanel { Children.Count: 3 });
        Assert.Contains(card.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Who is asking?");
        var field = card.GetVisualDescendants().OfType<TextBox>().Single();
        var button = card.GetVisualDescendants().OfType<Button>().Single();

        field.Text = "Ada";
        // Setting Text alone must write through to the data model, with no focus change or command
        // in between.
        Assert.Equal("Ada", (string?)renderer.DataModel.SelectToken("form.name"));

        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var (actionName, context) = Assert.Single(actions);
        Assert.Equal("submit", actionName);
        // The context must carry the value typed above under name, so the action reads the data
        // model at click time.
        Assert.Equal("Ada", context["name"]);
        Assert.Equal("example", context["source"]);

        var grid = renderer.GetVisualDescendants().OfType<DataGrid>().Single();
        // Counts the DataGridRow visuals that have been realized, so the window must be large
        // enough to hold both rows.
        Assert.Equal(2, grid.GetVisualDescendants().OfType<DataGridRow>().Count());
        Assert.Contains(grid.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Muster AG");
        window.Close();
    }
}
