/*
 * Takes an OpenAPI source, either typed as a URL or path or picked as a local file, and runs the
 * importer before closing. Import awaits ImportAsync on the trimmed text. On success it closes
 * with the import result and the state of the replace checkbox. If the import throws, the
 * exception's message is shown and the window stays open so the user can try again. Cancel closes
 * with null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services.RestApi;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>Asks for an OpenAPI specification (path or URL), imports it and returns the result with the replace choice.</summary>
public class OpenApiImportDialog : Window
{
    public sealed record Result(ImportResult ImportResult, bool ReplaceExisting);

    public OpenApiImportDialog(OpenApiImportService importer)
    {
        Title = L.GetString("OpenApi_DialogTitle");
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var source = new TextBox { PlaceholderText = "https://example.com/openapi.json" };
        var choose = new Button { Content = L.GetString("OpenApi_ChooseFile") };
        choose.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = Title, AllowMultiple = false });
            // Only the first picked file is used, and only if it maps to a local path; otherwise
            // the box keeps its current text.
            if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) source.Text = path;
        };
        var replace = new CheckBox { Content = "Replace existing APIs" };
        var error = new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        var import = new Button { Content = "Import", IsDefault = true };
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        import.Click += async (_, _) =>
        {
            // A blank source ignores the click and starts no import.
            if (string.IsNullOrWhiteSpace(source.Text)) return;
            try
            {
                // The import finishes before Close is called, so an exception skips Close and the
                // dialog remains open. An unticked checkbox means false.
                Close(new Result(await importer.ImportAsync(source.Text.Trim()), replace.IsChecked == true));
            }
            catch (Exception ex)
            {
                // The error block stays hidden until the first failure; each later failure
                // replaces its text.
                error.Text = ex.Message;
                error.IsVisible = true;
            }
        };
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new global::Avalonia.Thickness(20),
            Spacing = 12,
            Children =
            {
                source,
                choose,
                replace,
                error,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, import } }
            }
        };
    }
}
