using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views;

/// <summary>The main window's constructor, its column sizing and the seal hand-offs the view model raises.</summary>
public partial class MainWindow : Window
{
    private const double IconRailWidth = 220;
    private const double SidebarWidth = 260;
    private Panel? _toastHost;

    public MainWindow()
    {
        InitializeComponent();
        FileTreeView.ItemTemplate = new FuncTreeDataTemplate<FileTreeItem>((_, _) => BuildFileTreeItem(), item => item.Children);
        TabStrip.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTabHeader());
        TabStrip.ItemsPanel = HorizontalItemsPanel;
        Opened += OnOpenedSizeToScreen;
        Opened += OnOpenedInitToasts;
        Opened += OnWireViewModelEvents;
        Opened += OnOpenedShowDefaultChat;
        Opened += OnOpenedAutoOpenOnboarding;
    }

    private void InitToasts() => _toastHost = ToastHost;

    private void UpdateSidebarColumnWidth(bool collapsed) =>
        ShellGrid.ColumnDefinitions[1].Width = new GridLength(collapsed ? 0 : SidebarWidth);

    private void UpdateIconRailColumnWidth(bool writingMode) =>
        ShellGrid.ColumnDefinitions[0].Width = new GridLength(writingMode ? 0 : IconRailWidth);

    public void RequestSealForActivePdf(string path, string mode) => JumpToCommandCenterAndInvokeSeal(path, mode);

    private void JumpToCommandCenterAndInvokeSeal(string pdfPath, string mode) => throw new NotImplementedException();

    private Task OpenFolderSealPickerAsync(string folderPath) => throw new NotImplementedException();
}
