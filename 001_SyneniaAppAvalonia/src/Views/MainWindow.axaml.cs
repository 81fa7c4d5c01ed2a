/*
 * Window code-behind that sizes and centres the window on the primary screen when it opens, starts
 * toasts, shows the default chat, and may open onboarding. It also subscribes to view model events
 * so that layout columns, the selected tab and cross-page jumps follow view model state. Most
 * follow-up work is posted to the UI dispatcher at Background priority, so it runs after
 * higher-priority work already queued, such as layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views;
using Synenia.App.Core.Models;
using NavigationPage = Synenia.App.Core.Models.NavigationPage;
using Synenia.App.Core.Services;
using System;
using System.Linq;

namespace Synenia.App.Avalonia.Views;

public partial class MainWindow : Window
{
    private void JumpToRoutine(string taskId, string runId)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        // If no navigation item points at the Tasks page, the jump is dropped silently.
        NavigationItem? routinesNav = vm.NavigationItems.FirstOrDefault(n => n.Page == NavigationPage.Tasks);
        if (routinesNav is null) return;

        vm.SelectedNavigationItem = routinesNav;
        // Posted at Background priority so the Routines page from the selection change is in front
        // before the command center view shows the run through that page's view model.
        Dispatcher.UIThread.Post(() =>
        {
            CommandCenterView? ccView = this.FindControl<TabItem>("CommandCenterTab")?
                .Content as CommandCenterView;
            ccView?.NavigateToTask(taskId, runId);
        }, DispatcherPriority.Background);
    }

    private void OnOpenedInitToasts(object? sender, EventArgs e)
    {
        InitToasts();
    }

    private void OnOpenedSizeToScreen(object? sender, EventArgs e)
    {
        Screen? screen = Screens.Primary;
        if (screen is null) return;

        PixelRect workingArea = screen.WorkingArea;
        // Working area is in device pixels, while Width and Height are in scaled units. For
        // example, 1920 by 1080 pixels at scaling 1.5 gives a Width of 1920*0.8/1.5 = 1024 and a
        // Height of 576.
        Width = workingArea.Width * 0.8 / screen.Scaling;
        Height = workingArea.Height * 0.8 / screen.Scaling;
        // Size is converted back to pixels to centre the window. With the same numbers, X = (1920
        // - 1024*1.5)/2 = 192.
        Position = new PixelPoint(
            (int)(workingArea.X + (workingArea.Width - Width * screen.Scaling) / 2d),
            (int)(workingArea.Y + (workingArea.Height - Height * screen.Scaling) / 2d));
    }

    private void OnOpenedShowDefaultChat(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        Dispatcher.UIThread.Post(() => vm.ShowDefaultChatSurface(), DispatcherPriority.Background);
    }

    private void OnOpenedAutoOpenOnboarding(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // Onboarding opens only when its view model reports that it should open automatically.
        if (!vm.Onboarding.ShouldAutoOpen()) return;

        Dispatcher.UIThread.Post(() => vm.Onboarding.OpenCommand.Execute(null), DispatcherPriority.Background);
    }

    private void OnWireViewModelEvents(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        vm.Sidebar.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == "IsSidebarVisible")
            {
                // The argument is the inverse of visibility, so true is passed when the sidebar is
                // hidden.
                UpdateSidebarColumnWidth(!vm.Sidebar.IsSidebarVisible);
            }
        };
        // The handler only reacts to later changes, so the column is set once here to match the
        // current state.
        UpdateSidebarColumnWidth(!vm.Sidebar.IsSidebarVisible);

        vm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == "IsWritingMode")
            {
                UpdateIconRailColumnWidth(vm.IsWritingMode);
            }
            // A new page (navigation item, palette) is shown on the page tab, so that tab comes to the front.
            if (args.PropertyName == "CurrentPageView")
            {
                MainTabs.SelectedItem = PageTab;
            }
        };

        // Requests from the view model are posted to the dispatcher rather than handled inside the
        // raising call.
        vm.Onboarding.NavigateToSettingsCategoryRequested += categoryName =>
        {
            Dispatcher.UIThread.Post(() => vm.NavigateToSettingsCategoryByName(categoryName), DispatcherPriority.Background);
        };

        vm.SealPdfRequested += (pdfPath, mode) =>
        {
            Dispatcher.UIThread.Post(() => JumpToCommandCenterAndInvokeSeal(pdfPath, mode), DispatcherPriority.Background);
        };

        vm.OpenFolderSealPickerRequested += folderPath =>
        {
            Dispatcher.UIThread.Post(async () => await OpenFolderSealPickerAsync(folderPath), DispatcherPriority.Background);
        };
    }

    private void FocusCommandPaletteInput()
    {
        // If the palette input cannot be found, nothing is focused.
        this.FindControl<TextBox>("CommandPaletteInput")?.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }
}
