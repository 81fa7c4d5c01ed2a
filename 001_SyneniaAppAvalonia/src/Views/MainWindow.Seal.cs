using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;

namespace Synenia.App.Avalonia.Views;

/// <summary>The seal hand-offs: a PDF sealed from the file tree or the Projects page, and the folder's seal picker.</summary>
public partial class MainWindow
{
    private static TrustLayerService TrustLayer => ((App)Application.Current!).Services!.GetRequiredService<TrustLayerService>();

    /// <summary>Shows the Command Center tab and seals the PDF there with the trust layer (timestamp or a qualified signature).</summary>
    private async void JumpToCommandCenterAndInvokeSeal(string pdfPath, string mode)
    {
        MainTabs.SelectedItem = CommandCenterTab;
        var (ok, message) = await TrustLayer.SealFileAsync(pdfPath, mode);
        ShowToast($"{Path.GetFileName(pdfPath)}: {(ok ? "✓ " : "✗ ")}{message}");
    }

    /// <summary>Lists the folder's PDFs (those without a timestamp ticked) and timestamps the ticked ones.</summary>
    private async Task OpenFolderSealPickerAsync(string folderPath)
    {
        var boxes = Directory.EnumerateFiles(folderPath, "*.pdf").Order()
            .Select(f => new CheckBox { Content = Path.GetFileName(f), Tag = f, IsChecked = !TrustLayerService.IsTimestamped(f) }).ToList();
        var dialog = new Window
        {
            Title = L.GetString("FileTree_Seal_PickFromFolder"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var seal = new Button { Content = L.GetString("FileTree_Seal_Timestamp"), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        seal.Click += (_, _) => dialog.Close(true);
        var list = new StackPanel { Spacing = 4 };
        foreach (var box in boxes) list.Children.Add(box);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children = { new ScrollViewer { MaxHeight = 400, Content = list }, seal },
        };
        if (await dialog.ShowDialog<bool?>(this) != true) return;
        foreach (var box in boxes.Where(b => b.IsChecked == true))
        {
            var (ok, message) = await TrustLayer.SealFileAsync((string)box.Tag!, "timestamp");
            ShowToast($"{box.Content}: {(ok ? "✓ " : "✗ ")}{message}");
        }
    }
}
