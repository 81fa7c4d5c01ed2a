/*
 * Code-behind that sets up templates for the page's model lists and passes two combo box choices
 * to the OllamaManagementViewModel in DataContext, reading each choice's value from the chosen
 * item's Tag.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class OllamaManagementPage : UserControl
{
    public OllamaManagementPage()
    {
        InitializeComponent();
        // These run after InitializeComponent, once the named lists exist; each template builds
        // its control with null rather than the bound item.
        ActiveModelsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ItemTemplates.BuildModelCard(null!));
        ActiveModelsList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ItemTemplates.BuildSpacedStackPanel(null!));
        SuggestedModelsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)ItemTemplates.BuildPullModelButton(null!));
    }

    private void OnKeepAliveSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo &&
            combo.SelectedItem is ComboBoxItem item &&
            DataContext is OllamaManagementViewModel vm)
        {
            var durStr = item.Tag?.ToString();
            if (!string.IsNullOrEmpty(durStr))
            {
                vm.SetKeepAliveCommand.Execute(durStr);
                // Clearing the selection lets the same duration be picked again; the
                // SelectionChanged this raises has no selected item, so the check above skips it.
                combo.SelectedIndex = -1;
            }
        }
    }

    private void OnQuantizeSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox combo &&
            combo.SelectedItem is ComboBoxItem item &&
            DataContext is OllamaManagementViewModel vm)
        {
            // A missing Tag becomes an empty string rather than null.
            vm.CreateQuantize = item.Tag?.ToString() ?? "";
        }
    }
}
