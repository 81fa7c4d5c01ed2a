/*
 * Sets up the shell window: the constructor gives the sidebar, tab and palette lists their
 * code-built item templates, wires tap and key input to view-model commands, and leaves the
 * remaining setup to handlers that run when the window opens. InitToasts stores the toast host and
 * turns status and update text changes into toasts; ShowToast does nothing until that host is
 * stored. The two column helpers hide the icon rail or sidebar by setting its width to zero.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Threading;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Core.Services;
using Synenia.App.Core.ViewModels;
using Synenia.App.Core.Models;

namespace Synenia.App.Avalonia.Views;

/// <summary>The main window's constructor, its column sizing and the seal hand-offs the view model raises.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Widths restored to columns 0 and 1 of ShellGrid when the icon rail or sidebar is shown
    /// again.
    /// </summary>
    private const double IconRailWidth = 220;
    private const double SidebarWidth = 260;
    /// <summary>
    /// Null until InitToasts runs, and ShowToast drops every message while it is null.
    /// </summary>
    private Panel? _toastHost;

    public MainWindow()
    {
        InitializeComponent();
        FileTreeView.ItemTemplate = new FuncTreeDataTemplate<FileTreeItem>((_, _) => BuildFileTreeItem(), item => item.Children);
        TabStrip.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTabHeader());
        TabStrip.ItemsPanel = HorizontalItemsPanel;
        SidebarSearchList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSearchResultTemplate());
        SidebarTagList.ItemTemplate = TagChipTemplate;
        SidebarBookmarkList.ItemTemplate = BookmarkItemTemplate;
        ScheduledTaskList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildScheduledTaskCard());
        // Touching SkillScheduler starts its timer, so scheduled skills run while the window is open.
        Opened += (_, _) => _ = (DataContext as Synenia.App.Avalonia.ViewModels.MainWindowViewModel)?.SkillScheduler;
        // The template ignores the item it is given and passes null to the row builder.
        CommandPaletteList.ItemTemplate = new FuncDataTemplate<CommandPaletteItem>((_, _) => (Control)ItemTemplates.BuildCommandPaletteRow(null!));
        OnboardingCliList.ItemTemplate = new FuncDataTemplate<OnboardingCliTool>((_, _) => (Control)ItemTemplates.BuildOnboardingCliToolCard(null!));
        // A click on the item already selected changes no selection, so every click shows its item's page.
        NavigationList.AddHandler(TappedEvent, (_, e) =>
        {
            // The tapped element inherits its item's DataContext, so taps outside any
            // NavigationItem are ignored.
            if ((e.Source as Control)?.DataContext is NavigationItem item)
                (DataContext as MainWindowViewModel)?.NavigateToNavItemCommand.Execute(item);
        }, handledEventsToo: true);
        CommandPaletteInput.KeyDown += OnCommandPaletteKeyDown;
        CommandPaletteList.Tapped += (_, _) => (DataContext as MainWindowViewModel)?.CommandPaletteConfirmCommand.Execute(null);
        // Opened handlers run in the order they are added, starting with the SkillScheduler
        // handler above, so screen sizing comes before toasts, view-model events, the default chat
        // and onboarding.
        Opened += OnOpenedSizeToScreen;
        Opened += OnOpenedInitToasts;
        Opened += OnWireViewModelEvents;
        Opened += OnOpenedShowDefaultChat;
        Opened += OnOpenedAutoOpenOnboarding;
    }

    /// <summary>Shows the status messages the view model raises (status, update state) and the scheduled chats' notifications as toasts that fade after a few seconds.</summary>
    private void InitToasts()
    {
        _toastHost = ToastHost;
        // A scheduled chat with an in-app notification shows the outcome of its run here.
        ((App)global::Avalonia.Application.Current!).Services!.GetRequiredService<ScheduledChatsViewModel>().ToastRequested += ShowToast;
        // Without a MainWindowViewModel only the scheduled-chat toasts are wired.
        if (DataContext is not MainWindowViewModel vm) return;
        vm.PropertyChanged += (_, args) =>
        {
            // A StatusMessage change shows StatusMessage and an UpdateStatusText change shows
            // UpdateStatusText; other property changes are ignored.
            if (args.PropertyName is nameof(MainWindowViewModel.StatusMessage) or nameof(MainWindowViewModel.UpdateStatusText))
                ShowToast(args.PropertyName == nameof(MainWindowViewModel.StatusMessage) ? vm.StatusMessage : vm.UpdateStatusText);
        };
        // The palette input takes the focus whenever the palette opens.
        vm.CommandPalette.PropertyChanged += (_, args) =>
        {
            // Focus is posted rather than set at once, so it is applied after the current change
            // notification has been handled.
            if (args.PropertyName == nameof(CommandPaletteService.IsOpen) && vm.CommandPalette.IsOpen)
                Dispatcher.UIThread.Post(FocusCommandPaletteInput, DispatcherPriority.Input);
        };
    }

    private void ShowToast(string? message)
    {
        // Null, empty and whitespace-only messages are dropped, so clearing the status shows no
        // toast.
        if (_toastHost is null || string.IsNullOrWhiteSpace(message)) return;
        var toast = new Border { Classes = { "SyneniaCard" }, Child = new TextBlock { Text = message, MaxWidth = 360, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap } };
        _toastHost.Children.Add(toast);
        // Toasts stack in the host, and each one removes itself four seconds after it was added.
        DispatcherTimer.RunOnce(() => _toastHost.Children.Remove(toast), TimeSpan.FromSeconds(4));
    }

    private void OnCommandPaletteKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Any other key maps to null and stays unhandled, so typing still reaches the input box.
        ICommand? command = e.Key switch
        {
            Key.Up => vm.CommandPaletteMoveUpCommand,
            Key.Down => vm.CommandPaletteMoveDownCommand,
            Key.Enter => vm.CommandPaletteConfirmCommand,
            Key.Escape => vm.CloseCommandPaletteCommand,
            _ => null,
        };
        if (command is null) return;
        command.Execute(null);
        // Marking the event handled keeps the text box from also acting on the arrow, Enter or
        // Escape key.
        e.Handled = true;
    }

    private void UpdateSidebarColumnWidth(bool collapsed) =>
        ShellGrid.ColumnDefinitions[1].Width = new GridLength(collapsed ? 0 : SidebarWidth);

    private void UpdateIconRailColumnWidth(bool writingMode) =>
        ShellGrid.ColumnDefinitions[0].Width = new GridLength(writingMode ? 0 : IconRailWidth);

    /// <summary>
    /// Returns without waiting for the seal, which finishes on its own and reports through a toast.
    /// </summary>
    public void RequestSealForActivePdf(string path, string mode) => JumpToCommandCenterAndInvokeSeal(path, mode);

}
