namespace Synenia.App.Core.Models;

/// <summary>Settings of a book project, edited in the book settings dialog and kept in the project's book.json.</summary>
public class BookConfig
{
    public const string FileName = "book.json";

    public string Title { get; set; } = "";
    public string Author { get; set; } = "";
    public string Language { get; set; } = "";
}
