namespace Synenia.App.Core.Models;

/// <summary>One search hit in the project: the file, the line and its text.</summary>
public record SearchHit(string FilePath, string FileName, int Line, string Context)
{
    public string LocationHint => $":{Line}";
    public bool HasContext => Context.Length > 0;
}

/// <summary>A tag found in the project's notes ("#tag" in the text or under "tags:" in the frontmatter), with its note count.</summary>
public record TagInfo(string Name, int Count)
{
    public string FullTag => Name;
    public string DisplayName => "#" + Name;
    public string CountLabel => Count.ToString();
}

/// <summary>A bookmarked file of the open project.</summary>
public record Bookmark(string FilePath, string RelativePath)
{
    public string FileName => Path.GetFileName(FilePath);
    public override string ToString() => FileName;
}

/// <summary>A changed file in the git panel, by its path relative to the repository.</summary>
public record GitFileChange(string FilePath, string Status);

/// <summary>One commit of the git panel's log.</summary>
public record GitCommitInfo(string ShortHash, string Message, string Author, string RelativeDate);

/// <summary>A file or folder in the project's trash (.synenia/trash/&lt;time&gt;/&lt;relative path&gt;).</summary>
public record TrashItem(string Name, DateTime DeletedAt, string TrashPath, string OriginalPath);

/// <summary>An earlier version of a file, kept under .synenia/backups/ when the file is saved.</summary>
public record FileRevision(string BackupPath, DateTime Timestamp, long Size, string SessionId)
{
    public string TimestampLocalDisplay => Timestamp.ToString("dd.MM.yyyy HH:mm:ss");
    public string SizeDisplay => FileTreeItem.FormatSize(Size);
}

/// <summary>A note that links to the open note, with the linking line.</summary>
public record BacklinkInfo(string SourcePath, string SourceName, string Context);

/// <summary>A heading of the open note.</summary>
public record OutlineItem(string Text, int Level, int Line)
{
    public double Indent => (Level - 1) * 12;
}

/// <summary>A kind of project the "new project" picker scaffolds.</summary>
public record WorkspaceType(string Id, string Name, string Description, Material.Icons.MaterialIconKind Icon, string[] Entries);

/// <summary>An entry of the page's command palette.</summary>
public record PaletteCommand(string Label, string Shortcut, Action Execute);

/// <summary>One element of the XML tree view.</summary>
public record XmlNodeItem(string Name, string AttributeSummary, string? TextValue, List<XmlNodeItem> Children)
{
    public bool HasAttributes => AttributeSummary.Length > 0;
}

/// <summary>One worksheet of an opened Excel file: its name and its used cells as text, row by row.</summary>
public record ExcelSheet(string Name, List<List<string>> Rows);
