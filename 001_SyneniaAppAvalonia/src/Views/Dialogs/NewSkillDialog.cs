/*
 * Asks for a new skill's name and an optional multi-line description. The constructor is private,
 * so callers go through PromptAsync. PromptAsync shows the dialog modally over an owner and turns
 * the nullable tuple the window closes with into two nullable strings. Create closes only when the
 * name is not blank, trimming both fields. Cancel closes with null, which reaches the caller as
 * (null, null).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>Asks for the name and description of a new skill.</summary>
public class NewSkillDialog : Window
{
    private readonly TextBox _name = new() { PlaceholderText = "my-skill" };
    private readonly TextBox _description = new() { PlaceholderText = "What the skill does and when to use it", AcceptsReturn = true, Height = 80 };

    private NewSkillDialog()
    {
        Title = "New skill";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("ContentBackground");
        var create = new Button { Content = "Create", Padding = new Thickness(20, 8, 20, 8), IsDefault = true };
        create.Click += (_, _) =>
        {
            // A blank name makes the click do nothing. A null description stays null in the second
            // item.
            if (!string.IsNullOrWhiteSpace(_name.Text))
                Close((_name.Text.Trim(), _description.Text?.Trim()));
        };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(20, 8, 20, 8), IsCancel = true };
        cancel.Click += (_, _) => Close(null);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Name" },
                _name,
                new TextBlock { Text = "Description" },
                _description,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { cancel, create },
                },
            },
        };
    }

    /// <summary>Shows the dialog; the name is null when the user cancels.</summary>
    public static async Task<(string? name, string? description)> PromptAsync(Window? owner)
    {
        // Without an owner, nothing is shown and the caller gets the same (null, null) as after a
        // cancel.
        if (owner is null) return (null, null);
        var result = await new NewSkillDialog().ShowDialog<(string, string?)?>(owner);
        // A null result, from Cancel or from closing the window without a value, maps to (null,
        // null). Otherwise the name is non-null and already trimmed.
        return result is { } r ? (r.Item1, r.Item2) : (null, null);
    }
}
