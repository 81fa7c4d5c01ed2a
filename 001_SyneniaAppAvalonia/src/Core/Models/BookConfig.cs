namespace Synenia.App.Core.Models;

/// <summary>Settings of a book project, edited in the book settings dialog.</summary>
public class BookConfig
{
}
