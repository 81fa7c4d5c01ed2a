using Avalonia.Controls;

namespace Synenia.App.Avalonia.Views.Controls.WysiwygEditor;

/// <summary>One editable block of the WYSIWYG editor: its kind, its text box and the control shown for it.</summary>
public class EditableBlock(BlockType type, TextBox? editor, Control control, int headingLevel = 1, string? lang = null)
{
    public BlockType Type { get; } = type;
    public TextBox? Editor { get; } = editor;
    public Control Control { get; } = control;
    public int HeadingLevel { get; } = headingLevel;
    public string? Lang { get; } = lang;

    /// <summary>The block's Markdown when it is not its editor's text (a table; an unchanged block keeps its source).</summary>
    public Func<string>? Markdown { get; set; }
}

/// <summary>Markdown block kinds; list items serialise as their list kind.</summary>
public enum BlockType
{
    Paragraph,
    Heading,
    Code,
    Quote,
    BulletList,
    OrderedList,
    ThematicBreak,
    Math,
    UnorderedListItem = BulletList,
    OrderedListItem = OrderedList,
}

/// <summary>One find-in-note hit: block index, character offset and length.</summary>
public record FindMatch(int BlockIndex, int Offset, int Length);

/// <summary>One slash-menu entry: label, icon, inserted Markdown template and filter key.</summary>
public record SlashCommandDef(string Label, Material.Icons.MaterialIconKind Icon, string Template, string SearchKey);
