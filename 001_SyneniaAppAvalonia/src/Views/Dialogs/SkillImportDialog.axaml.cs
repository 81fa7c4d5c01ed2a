/*
 * Shows the skill import window and has any SkillImportViewModel set as its data context populate
 * its catalog sources.
 */
using Avalonia.Controls;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Dialogs;

public partial class SkillImportDialog : Window
{
    public SkillImportDialog()
    {
        InitializeComponent();
        // This runs on every data context change, so each newly assigned view model is asked
        // again, and other context types are ignored.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is SkillImportViewModel viewModel)
            {
                viewModel.EnsureCatalogSourcesPopulated();
            }
        };
    }
}
