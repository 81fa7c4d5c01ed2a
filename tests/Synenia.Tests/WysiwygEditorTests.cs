using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Avalonia.Views.Controls.WysiwygEditor;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.ViewModels;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Llm;

namespace Synenia.Tests;

public class WysiwygEditorTests
{
    /// <summary>
    /// The closing quotes' indentation is stripped from every line. The double blank lines and the
    /// front matter have to survive an edit made in another block, since the first test compares
    /// the whole text.
    /// </summary>
    private const string Note = """
        ---
        tags: [plan]
        ---

        # Plan


        The quick fox jumps.

        - one
        - two
          - nested

        | A | B |
        |---|:-:|
        | 1 | 2 |


        ```cs
        var x = 1;
        ```

        """;

    private static (Window Window, WysiwygEditorControl Editor) Open(string text)
    {
        var editor = new WysiwygEditorControl();
        var window = new Window { Content = editor, Width = 900, Height = 700 };
        window.Show();
        // Text is set after Show, so the blocks are built in a realised window; RunJobs then
        // finishes building them.
        editor.Text = text;
        Dispatcher.UIThread.RunJobs();
        return (window, editor);
    }

    /// <summary>
    /// If the field is renamed, GetField returns null and this line throws.
    /// </summary>
    private static List<EditableBlock> Blocks(WysiwygEditorControl editor) =>
        (List<EditableBlock>)typeof(WysiwygEditorControl).GetField("_blocks", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(editor)!;

    [AvaloniaFact]
    public void Note_opens_as_blocks_and_typing_a_word_changes_only_that_word()
    {
        var (window, editor) = Open(Note);
        var blocks = Blocks(editor);
        // The front matter yields no block, and the table counts as a Paragraph block whose
        // control holds a Grid.
        Assert.Equal([BlockType.Heading, BlockType.Paragraph, BlockType.BulletList, BlockType.Paragraph, BlockType.Code], blocks.Select(b => b.Type));
        Assert.Equal("Plan", blocks[0].Editor!.Text);
        Assert.Contains(blocks[3].Control.GetLogicalDescendants(), c => c is Grid);

        blocks[1].Editor!.Text = "The swift fox jumps.";
        Dispatcher.UIThread.RunJobs();

        // Only the edited word changes; spacing, front matter, list, table and code come back
        // unchanged.
        Assert.Equal(Note.Replace("quick", "swift"), editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void Table_add_row_rebuilds_that_table_only()
    {
        var (window, editor) = Open("Intro\n\n| A | B |\n|---|---|\n| 1 | 2 |\n");
        // Focus is placed outside the table first, so the click reaches a table that is not being
        // edited.
        Blocks(editor)[0].Editor!.Focus();
        var addRow = Blocks(editor)[1].Control.GetLogicalDescendants().OfType<Button>().First();
        addRow.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The first button in the table block adds a row. The delimiter row is rewritten with
        // eight dashes per column and an empty row is appended, while the intro stays unchanged.
        Assert.Equal("Intro\n\n| A | B |\n|--------|--------|\n| 1 | 2 |\n|  |  |\n", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void Slash_offers_the_block_menu_and_turns_the_line_into_a_heading()
    {
        var (window, editor) = Open("Intro\n");
        var tb = Blocks(editor)[0].Editor!;
        tb.Focus();
        // "/h2" opens the slash menu filtered to the second-level heading entry, and Enter applies
        // it.
        tb.Text = "/h2";
        Dispatcher.UIThread.RunJobs();
        Assert.True(editor.FindControl<Border>("SlashCommandPopup")!.IsVisible);

        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();

        // The line is replaced by a heading holding the placeholder text Heading.
        Assert.Equal("## Heading\n", editor.Text);
        Assert.Equal(BlockType.Heading, Blocks(editor)[0].Type);
        window.Close();
    }

    [AvaloniaFact]
    public void Wiki_link_completion_takes_the_first_match_on_enter()
    {
        var (window, editor) = Open("See\n");
        // The names offered for completion inside [[ ]].
        editor.AvailableFileNames = ["Alpha", "Beta"];
        var tb = Blocks(editor)[0].Editor!;
        tb.Focus();
        tb.Text = "See [[Al";
        // The caret has to sit right after the partial name for completion to apply to it.
        tb.CaretIndex = tb.Text.Length;
        Dispatcher.UIThread.RunJobs();

        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();

        // Enter takes the first match and adds the closing brackets.
        Assert.Equal("See [[Alpha]]\n", editor.Text);
        window.Close();
    }

    /// <summary>Starts the LLM stand-in on a free port and points the app's LLM settings at it.</summary>
    internal static LlmStub.LlmStubServer StartLlm()
    {
        // Disposed by the caller; the base URL and model settings stay pointed at it afterwards.
        var stub = new LlmStub.LlmStubServer(OllamaManagementTests.FreePort());
        stub.Start();
        var config = HeadlessApp.Services.GetRequiredService<ConfigurationService>();
        config.UpdateSetting(AiEditorActionsService.BaseUrlKey, stub.BaseUrl);
        config.UpdateSetting(AiEditorActionsService.ModelKey, "stub-model");
        return stub;
    }

    private static async Task WaitForText(WysiwygEditorControl editor, string expected)
    {
        // Polls up to 200 times at 25 ms intervals, about five seconds, and then asserts, so a
        // timeout reports the last text.
        for (var i = 0; i < 200 && editor.Text != expected; i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(expected, editor.Text);
    }

    [AvaloniaFact]
    public async Task Shorten_replaces_the_selected_sentence_with_the_streamed_reply()
    {
        using var stub = StartLlm();
        var (window, editor) = Open("Keep this. The meeting was really very long (again).\n");
        editor.AiActions = HeadlessApp.Services.GetRequiredService<AiEditorActionsService>();
        var tb = Blocks(editor)[0].Editor!;
        tb.Focus();
        // Index 11 is just after "Keep this. ", so Shift+End selects only the second sentence.
        tb.CaretIndex = 11;
        window.KeyPress(Key.End, RawInputModifiers.Shift, PhysicalKey.End, null);
        window.KeyRelease(Key.End, RawInputModifiers.Shift, PhysicalKey.End, null);
        Dispatcher.UIThread.RunJobs();
        var ai = editor.FindControl<Button>("BubbleBtnAi")!;
        Assert.True(ai.IsEffectivelyVisible);
        // A real pointer press at a point inside the button, in window coordinates, opens the AI
        // menu.
        var at = ai.TranslatePoint(new Point(8, 8), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        editor.FindControl<MenuItem>("AiMenuShorten")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // Only the selected sentence is replaced by the streamed reply.
        await WaitForText(editor, "Keep this. The meeting was long.\n");
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_skill_runs_on_the_block_and_the_sources_pill_opens_the_project_note_it_drew_on()
    {
        using var stub = StartLlm();
        var project = Directory.CreateTempSubdirectory("synenia-editor-").FullName;
        File.WriteAllText(Path.Combine(project, "budget.md"), "# Budget\n\nThe quarterly budget review covers travel costs.\n");
        // Indexing makes budget.md available as a source the skill run can draw on.
        await HeadlessApp.Services.GetRequiredService<Synenia.App.Core.Services.Knowledge.IndexingService>().IndexProjectAsync(project, true, default);
        var skillDir = Directory.CreateDirectory(Path.Combine(project, "skills", "tldr")).FullName;
        // The skill is passed straight to RunSkillAsync by path, without going through a skill
        // library.
        File.WriteAllText(Path.Combine(skillDir, "SKILL.md"), "---\nname: tldr\ndescription: Short form\n---\nSummarize the text in its first sentences.\n");
        var sidebar = new Synenia.App.Core.ViewModels.SidebarViewModel(HeadlessApp.Services.GetRequiredService<Synenia.App.Core.Abstractions.IFileDialogService>())
        {
            CurrentProjectPath = project,
        };

        var (window, editor) = Open("The budget review covers travel costs. It runs every quarter.\n");
        // An actions service of its own, whose sidebar points at the indexed project.
        editor.AiActions = new AiEditorActionsService(HeadlessApp.Services.GetRequiredService<ConfigurationService>(), sidebar);
        string? opened = null;
        editor.SourceFileClicked += path => opened = path;
        Blocks(editor)[0].Editor!.Focus();
        await editor.RunSkillAsync(new Synenia.App.Core.Services.Skills.Skill { Identifier = "tldr", Path = skillDir });
        // The whole block is replaced by the reply.
        await WaitForText(editor, "The budget review covers travel costs.\n");

        var hit = Assert.Single(((MenuFlyout)editor.FindControl<Button>("BubbleBtnSources")!.Flyout!).Items.OfType<MenuItem>());
        // The sources entry shows the file name and heading joined by a single right-pointing
        // angle quote.
        Assert.Equal("budget.md \u203A Budget", hit.Header);
        hit.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Equal(Path.Combine(project, "budget.md"), opened);
        window.Close();
    }

    /// <summary>Clicks a text box at the given character, with the modifiers held.</summary>
    private static void ClickAt(Window window, TextBox tb, int index, RawInputModifiers modifiers)
    {
        // HitTestTextPosition gives the character's rectangle in presenter coordinates; its centre
        // is translated into window coordinates for the pointer events.
        var presenter = tb.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.TextPresenter>().First();
        var rect = presenter.TextLayout.HitTestTextPosition(index);
        var at = presenter.TranslatePoint(rect.Center, window)!.Value;
        window.MouseDown(at, MouseButton.Left, modifiers);
        window.MouseUp(at, MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void A_cs_tab_draws_its_text_with_line_numbers()
    {
        // The project folder from ProjectsTests.Open provides Program.cs and alpha.md.
        var (window, page, vm, dir) = ProjectsTests.Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "Program.cs"));
        Dispatcher.UIThread.RunJobs();

        var code = page.FindControl<AvaloniaEdit.TextEditor>("CodeEditor")!;
        Assert.Equal("class Program { }", code.TextArea.TextView.VisualLines[0].Document.GetText(code.TextArea.TextView.VisualLines[0].FirstDocumentLine));
        // A line-number margin with a non-zero width means the numbers are laid out.
        Assert.True(code.TextArea.LeftMargins.OfType<AvaloniaEdit.Editing.LineNumberMargin>().Single().Bounds.Width > 0);
        window.Close();
    }

    [AvaloniaFact]
    public void Outline_click_scrolls_the_note_and_a_preview_link_opens_its_note()
    {
        var (window, page, vm, dir) = ProjectsTests.Open();
        // Sixty paragraphs push the single heading, "## End", far below the first screen, so
        // jumping to it has to scroll.
        File.WriteAllText(Path.Combine(dir, "long.md"), "[Beta](beta.md)\n\n" + string.Concat(Enumerable.Range(1, 60).Select(i => $"Line {i}\n\n")) + "## End\n");
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "long.md"));
        vm.TogglePreviewCommand.Execute(null);
        vm.ToggleOutlineCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        var scroll = page.FindControl<WysiwygEditorControl>("WysiwygEditorView")!.FindControl<ScrollViewer>("EditorScrollViewer")!;
        Assert.Equal(0, scroll.Offset.Y);
        var heading = page.FindControl<ItemsControl>("OutlineList")!.GetVisualDescendants().OfType<Button>().Single();
        var point = heading.TranslatePoint(new Point(8, 8), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        // Clicking the outline entry scrolled down to the heading.
        Assert.True(scroll.Offset.Y > 1000);

        var link = page.FindControl<Markdown.Avalonia.MarkdownScrollViewer>("MarkdownPreview")!.GetVisualDescendants().OfType<ColorTextBlock.Avalonia.CTextBlock>().First();
        link.Background = Brushes.Transparent; // headless drawing gives text no hit area of its own
        Dispatcher.UIThread.RunJobs();
        // The first CTextBlock in the preview holds the link from the note's first line.
        var at = link.TranslatePoint(new Point(8, link.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("beta.md", vm.CurrentFileName);
        window.Close();
    }

    [AvaloniaFact]
    public void Typing_brackets_closes_them_and_ctrl_click_on_a_wiki_link_opens_the_note()
    {
        var (window, page, vm, dir) = ProjectsTests.Open();
        vm.OpenFileByPathCommand.Execute(Path.Combine(dir, "alpha.md"));
        Dispatcher.UIThread.RunJobs();
        var editor = page.FindControl<WysiwygEditorControl>("WysiwygEditorView")!;
        var tb = Blocks(editor)[1].Editor!;

        // Second block, caret at its end; the two "[" keystrokes are each closed automatically, so
        // "[[]]" is appended.
        ClickAt(window, tb, tb.Text!.Length, RawInputModifiers.None);
        window.KeyTextInput("[");
        window.KeyTextInput("[");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("See [[beta]]. #draft[[]]", tb.Text);

        // Index 7 falls inside beta within [[beta]], and the Control-click opens that note.
        ClickAt(window, tb, 7, RawInputModifiers.Control);
        Assert.Equal("beta.md", vm.CurrentFileName);

        // A link to a program on disk is not handed to the shell.
        var (script, marker) = (Path.Combine(dir, "run.sh"), Path.Combine(dir, "ran"));
        File.WriteAllText(script, $"#!/bin/sh\ntouch '{marker}'\n");
        // SetUnixFileMode is not supported on Windows, so this part runs on Unix-like systems.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        tb = Blocks(editor)[1].Editor!;
        tb.Text = $"[run]({script})";
        ClickAt(window, tb, 2, RawInputModifiers.Control);
        // Gives any started process time to create the marker before the check.
        Thread.Sleep(500);
        Assert.False(File.Exists(marker));
        window.Close();
    }

    [AvaloniaFact]
    public void Headings_keep_every_line_tables_their_alignment_and_text_its_theme_colour_and_find_shows_every_cell()
    {
        var theme = Application.Current!.RequestedThemeVariant;
        // The dark theme is set for the colour check and restored in finally, because the
        // application is shared by all tests.
        Application.Current.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        try
        {
            var (window, editor) = Open("one\ntwo\n\n| A | B |\n|:--|--:|\n| 1 | 2 |\n");
            var tb = Blocks(editor)[0].Editor!;
            tb.Focus();
            tb.SelectAll();
            // Applying H2 to both lines makes the first line a heading and the second its own
            // paragraph.
            editor.FindControl<Button>("BubbleBtnH2")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.StartsWith("## one\n\ntwo\n\n", editor.Text);
            // The foreground follows the dark theme's text colour that the test expects.
            Assert.Equal(Color.Parse("#E6EDF3"), ((ISolidColorBrush)Blocks(editor)[0].Editor!.Foreground!).Color);

            // The cells come in order A, B, 1, 2, so index 3 is the 2 and index 2 the 1.
            var cells = Blocks(editor)[2].Control.GetVisualDescendants().OfType<TextBox>().ToList();
            cells[3].Text = "3";
            Dispatcher.UIThread.RunJobs();
            // Editing a cell rewrites the delimiter row while keeping each column's alignment
            // colons.
            Assert.EndsWith("| A | B |\n|:-------|-------:|\n| 1 | 3 |\n", editor.Text);
            cells[2].Text = "a|b";
            Dispatcher.UIThread.RunJobs();
            // A pipe typed into a cell is written escaped as \| so it does not split the column.
            Assert.EndsWith("| A | B |\n|:-------|-------:|\n| a\\|b | 3 |\n", editor.Text);

            Blocks(editor)[0].Editor!.Focus();
            window.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
            Dispatcher.UIThread.RunJobs();
            // With find open, every cell still draws visible text.
            Assert.All(cells, c => Assert.NotEqual(Colors.Transparent, ((ISolidColorBrush)c.Foreground!).Color));

            // Bold wraps a selection made right to left.
            var paragraph = Blocks(editor)[1].Editor!;
            paragraph.Focus();
            (paragraph.SelectionStart, paragraph.SelectionEnd) = (3, 0);
            editor.FindControl<Button>("BubbleBtnBold")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("**two**", paragraph.Text);
            // A paragraph whose first line becomes a heading keeps its further lines when it loses focus.
            paragraph.Text = "# Two\nthree";
            Blocks(editor)[0].Editor!.Focus();
            Dispatcher.UIThread.RunJobs();
            // When focus leaves the paragraph, the heading line and the following line become
            // separate blocks.
            Assert.StartsWith("## one\n\n# Two\n\nthree\n\n| A", editor.Text);
            window.Close();
        }
        finally
        {
            Application.Current.RequestedThemeVariant = theme;
        }
    }
}
