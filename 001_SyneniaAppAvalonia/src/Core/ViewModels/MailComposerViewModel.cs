/*
 * Holds the mail being composed and offers string helpers that return Markdown text for the caller
 * to insert; none of them changes BodyMarkdown itself. Attachments are kept unique by path.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Synenia.App.Core.ViewModels;

/// <summary>A file attached to the mail being composed.</summary>
public sealed record MailAttachment(string Path)
{
    public string FileName => System.IO.Path.GetFileName(Path);
}

/// <summary>The mail composer: recipients, subject, Markdown body, its formatting helpers and attachments.</summary>
public partial class MailComposerViewModel : ObservableObject
{
    [ObservableProperty] private string _to = "";
    [ObservableProperty] private string _subject = "";
    [ObservableProperty] private string _bodyMarkdown = "";

    public ObservableCollection<MailAttachment> Attachments { get; } = new();

    public string WrapBold(string text) => $"**{text}**";
    public string WrapItalic(string text) => $"*{text}*";
    public string WrapInlineCode(string text) => $"`{text}`";
    /// <summary>
    /// Every line gets the prefix, so level 2 on "a\nb" gives "## a\n## b".
    /// </summary>
    public string PrefixHeading(string text, int level) => PrefixLines(text, new string('#', level) + " ");
    public string PrefixBullet(string text) => PrefixLines(text, "- ");
    public string PrefixQuote(string text) => PrefixLines(text, "> ");
    public string InsertHorizontalRule() => "\n\n---\n\n";
    public string InsertLink(string label, string url) => $"[{label}]({url})";

    public string PrefixNumberedList(string text)
    {
        var lines = text.Split('\n');
        // Numbers each line from 1: "x\ny" becomes "1. x\n2. y", and a trailing newline yields a
        // final numbered empty line.
        return string.Join('\n', lines.Select((line, i) => $"{i + 1}. {line}"));
    }

    public void AddAttachment(string path)
    {
        // The duplicate check compares path strings exactly, so the same file written with other
        // casing or separators is added again.
        if (Attachments.All(a => a.Path != path))
            Attachments.Add(new MailAttachment(path));
    }

    [RelayCommand]
    private void RemoveAttachment(MailAttachment attachment) => Attachments.Remove(attachment);

    private static string PrefixLines(string text, string prefix) => string.Join('\n', text.Split('\n').Select(line => prefix + line));
}
