/*
 * Drives the Pages tab and the vault indicator through view models from the headless app's shared
 * container, on real temp folders. Vaults are opened through MainWindowViewModel.VaultIndicator,
 * and PagesPageViewModel follows the open vault; each test closes the vault in its finally, so no
 * later test inherits one. Pages are checked on disk as Pages/<slug>.md and
 * Pages/_site/<slug>.html, and in the rendered controls. Deletion is tested both through the
 * command and through the danger button with its ConfirmDialog.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Synenia.App.Avalonia.ViewModels;
using Synenia.App.Avalonia.Views.Dialogs;
using Synenia.App.Avalonia.Views.Pages;
using Synenia.App.Core.Abstractions;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Vault;

namespace Synenia.Tests;

/// <summary>The Pages tab and its vault, through the app's own services.</summary>
public class PagesTests
{
    [AvaloniaFact]
    public async Task Pages_tab_creates_edits_saves_and_deletes_a_page_in_a_picked_vault()
    {
        var vault = HeadlessApp.Services.GetRequiredService<VaultLifecycleService>();
        var vm = HeadlessApp.Services.GetRequiredService<PagesPageViewModel>();
        var indicator = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>().VaultIndicator;
        // Closed first, so the page starts with no vault and must show the no-vault notice.
        vault.Close();
        var page = new PagesPage { DataContext = vm };
        var window = new Window { Content = page };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(L.GetString("Pages_NoVault"), vm.Notice);

        var folder = Directory.CreateTempSubdirectory("synenia-vault-").FullName;
        try
        {
            // The vault's own page frame, picked by a page's front matter.
            Directory.CreateDirectory(Path.Combine(folder, "Pages", "_templates"));
            // The frame holds {{content}} where the built page body goes. A page picks this frame
            // with "template: plain" in its front matter.
            File.WriteAllText(Path.Combine(folder, "Pages", "_templates", "plain.html"), "<html><body><p>Plain frame</p>{{content}}</body></html>");
            indicator.OpenFolder(folder);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(folder, indicator.VaultFolder);
            Assert.True(vm.HasVault);
            // VaultOpened starts the page's loading, which reads the vault's templates in the background.
            for (var i = 0; i < 100 && vm.Templates.Count < 2; i++) await Task.Delay(20);
            Assert.Contains(vm.Templates, t => t.Id == "plain");

            // A slug with a space, capitals and "!" must be refused with the invalid-slug notice.
            vm.NewSlug = "Not a slug!";
            await vm.CreateNewCommand.ExecuteAsync(null);
            Assert.Equal(L.GetString("Pages_SlugInvalid"), vm.Notice);

            vm.NewSlug = "hello";
            // Creating a page selects it. Save is off because nothing has changed yet, and Delete
            // is on.
            await vm.CreateNewCommand.ExecuteAsync(null);
            var md = Path.Combine(folder, "Pages", "hello.md");
            var html = Path.Combine(folder, "Pages", "_site", "hello.html");
            Assert.Equal("hello", vm.SelectedPage?.Slug);
            Assert.False(vm.SaveCommand.CanExecute(null));
            Assert.True(vm.DeleteCommand.CanExecute(null));

            // An older build on disk, shown when the page is opened again, so the save must change the label.
            File.SetLastWriteTime(html, DateTime.Now.AddHours(-1));
            // Clearing and then reselecting makes the view model load the page again, so
            // BuiltAtLabel reflects the html's hour-old time.
            vm.SelectedPage = null;
            vm.SelectedPage = vm.Pages[0];
            var builtBefore = vm.BuiltAtLabel;
            // Switching the front matter from the document template to plain and appending text
            // makes the page savable.
            vm.EditorContent = vm.EditorContent.Replace("template: document", "template: plain") + "\nFreshly **saved** words.";
            Assert.True(vm.SaveCommand.CanExecute(null));
            await vm.SaveCommand.ExecuteAsync(null);
            // Flushes UI-thread work so the preview controls show the saved content.
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("Freshly **saved** words.", File.ReadAllText(md));
            Assert.Contains("<p>Plain frame</p>", File.ReadAllText(html));
            Assert.Contains("<strong>saved</strong>", File.ReadAllText(html));
            // The preview text may sit in Inlines or in Text, so both are searched. The ** markers
            // must be gone from the visible words.
            Assert.Contains(page.GetLogicalDescendants().OfType<SelectableTextBlock>(), t => t.Inlines?.Text?.Contains("Freshly saved words.") == true || t.Text?.Contains("Freshly saved words.") == true);
            Assert.NotEqual(builtBefore, vm.BuiltAtLabel);
            Assert.False(vm.SaveCommand.CanExecute(null));

            // A restarted app opens the vault kept in settings.
            Assert.Equal(folder, new VaultLifecycleService(new ConfigurationService()).CurrentVaultFolder);

            // Deleting must remove both the markdown source and its built html.
            await vm.DeleteCommand.ExecuteAsync(null);
            Assert.False(File.Exists(md));
            Assert.False(File.Exists(html));
            Assert.Empty(vm.Pages);
        }
        finally
        {
            vault.Close();
            window.Close();
            Directory.Delete(folder, true);
        }
    }

    [AvaloniaFact]
    public void Vault_indicator_creates_a_new_empty_vault_and_refuses_a_folder_that_holds_files()
    {
        var vault = HeadlessApp.Services.GetRequiredService<VaultLifecycleService>();
        var indicator = HeadlessApp.Services.GetRequiredService<MainWindowViewModel>().VaultIndicator;
        var parent = Directory.CreateTempSubdirectory("synenia-vaults-").FullName;
        try
        {
            // A folder that already holds a file must be refused as a new vault and must not be
            // opened.
            Directory.CreateDirectory(Path.Combine(parent, "Used"));
            File.WriteAllText(Path.Combine(parent, "Used", "note.md"), "x");
            indicator.NewVaultName = "Used";
            indicator.CreateVault(parent);
            Assert.Equal(L.GetString("Vault_Wizard_Error_FolderInvalid"), indicator.Error);
            Assert.NotEqual(Path.Combine(parent, "Used"), indicator.VaultFolder);

            indicator.NewVaultName = "Personal";
            // A name not yet used under the parent becomes a new folder, which opens as the
            // current vault.
            indicator.CreateVault(parent);
            Assert.Null(indicator.Error);
            Assert.Equal(Path.Combine(parent, "Personal"), vault.CurrentVaultFolder);
            Assert.Equal("Personal", indicator.VaultName);
        }
        finally
        {
            vault.Close();
            Directory.Delete(parent, true);
        }
    }

    [AvaloniaFact]
    public async Task Pages_delete_asks_first_and_keeps_the_page_when_cancelled()
    {
        var vault = HeadlessApp.Services.GetRequiredService<VaultLifecycleService>();
        var vm = HeadlessApp.Services.GetRequiredService<PagesPageViewModel>();
        var folder = Directory.CreateTempSubdirectory("synenia-vault-").FullName;
        var window = new Window { Content = new PagesPage { DataContext = vm } };
        window.Show();
        try
        {
            HeadlessApp.Services.GetRequiredService<MainWindowViewModel>().VaultIndicator.OpenFolder(folder);
            // A loaded template list shows that opening the vault has finished.
            await SettingsTests.WaitForAsync(() => vm.Templates.Count > 0);
            vm.NewSlug = "bye";
            await vm.CreateNewCommand.ExecuteAsync(null);
            var md = Path.Combine(folder, "Pages", "bye.md");
            // The delete button is found by its SyneniaDanger style class; First takes the first
            // button with that class.
            var delete = window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("SyneniaDanger"));

            // Taps delete, expects exactly one owned window, which must be a ConfirmDialog showing
            // the delete question, and returns it so each answer can be tried in turn.
            ConfirmDialog Ask()
            {
                ProjectsTests.Tap(window, delete);
                var dialog = Assert.IsType<ConfirmDialog>(window.OwnedWindows.Single());
                Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == L.GetString("Pages_DeleteConfirm"));
                return dialog;
            }
            var dialog = Ask();
            // Cancelling closes the dialog without deleting, so the file stays.
            ProjectsTests.Tap(dialog, dialog.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, L.GetString("Common_Cancel"))));
            Assert.True(File.Exists(md));
            dialog = Ask();
            ProjectsTests.Tap(dialog, dialog.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, L.GetString("Pages_Delete"))));
            // After confirming, deletion is awaited by polling, because the tap returns no task to
            // await.
            await SettingsTests.WaitForAsync(() => !File.Exists(md));
            Assert.False(File.Exists(md));
            Assert.Empty(vm.Pages);
        }
        finally
        {
            vault.Close();
            window.Close();
            Directory.Delete(folder, true);
        }
    }
}
