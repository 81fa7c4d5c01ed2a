/*
 * Collects a book project's title, author and language in a modal window that is 420 wide and as
 * tall as its content. The caller may call Configure before showing it to prefill the three boxes.
 * Save builds a new BookConfig from the boxes, sets Saved and closes. Cancel, or closing the
 * window any other way, leaves Saved false and Result null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>Modal dialog for a book project's settings; Saved and Result tell the caller what was chosen.</summary>
public class BookSettingsDialog : Window
{
    private readonly TextBox _title = new() { PlaceholderText = "Title" };
    private readonly TextBox _author = new() { PlaceholderText = "Author" };
    private readonly TextBox _language = new() { PlaceholderText = "Language (e.g. en)" };

    public bool Saved { get; private set; }
    public BookConfig? Result { get; private set; }

    public BookSettingsDialog()
    {
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = L.GetString("Workspace_Book");
        this[!BackgroundProperty] = new DynamicResourceExtension("ContentBackground");
        var save = new Button { Content = L.GetString("Common_Save"), IsDefault = true };
        save.Click += (_, _) =>
        {
            // Saved and Result are set before Close, so both hold their values by the time the
            // window has closed.
            Saved = true;
            // A box with null text gives an empty string, so none of the three fields in Result is
            // ever null.
            Result = new BookConfig { Title = _title.Text ?? "", Author = _author.Text ?? "", Language = _language.Text ?? "" };
            Close();
        };
        var cancel = new Button { Content = L.GetString("Common_Cancel"), IsCancel = true };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                _title, _author, _language,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, save } },
            },
        };
    }

    /// <summary>
    /// Overwrites whatever the boxes hold; call it before the user types, or their edits are
    /// replaced.
    /// </summary>
    public void Configure(BookConfig config)
    {
        _title.Text = config.Title;
        _author.Text = config.Author;
        _language.Text = config.Language;
    }
}
