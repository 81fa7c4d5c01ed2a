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
    private BookConfig? _config;

    public bool Saved { get; private set; }
    public BookConfig? Result { get; private set; }

    public BookSettingsDialog()
    {
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("ContentBackground");
        var save = new Button { Content = L.GetString("Common_Save"), IsDefault = true };
        save.Click += (_, _) => { Saved = true; Result = _config; Close(); };
        var cancel = new Button { Content = L.GetString("Common_Cancel"), IsCancel = true };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, save },
        };
    }

    public void Configure(BookConfig config) => _config = config;
}
