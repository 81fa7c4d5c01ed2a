using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Synenia.App.Avalonia.Views.Dialogs;
using Synenia.App.Core.Services;
using Synenia.App.Core.Services.Skills;
using Synenia.App.Core.ViewModels;

namespace Synenia.App.Avalonia.Views.Pages;

public partial class SkillsManagerPage : UserControl
{
    private SkillsManagerViewModel? _wiredVm;

    public SkillsManagerPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => WireEvents();
    }

    private void WireEvents()
    {
        if (DataContext is not SkillsManagerViewModel vm || _wiredVm == vm) return;
        _wiredVm = vm;
        vm.ImportDialogRequested += () => TopLevel.GetTopLevel(this) is Window owner ? OpenImportDialogAsync(owner) : Task.CompletedTask;

        vm.DeleteConfirmRequested += async skill =>
        {
            // Use the generic ConfirmDialog rather than bespoke
            // "Delete skill?" UI — we already have a canonical one.
            var dlg = new ConfirmDialog();
            dlg.Configure(
                title: $"Delete {skill.Identifier}?",
                message: $"This removes the {skill.Scope} skill “{skill.Name}” from \n{skill.Path}\n\nThe action can be undone by re-importing from git or another source.",
                confirmButtonText: "Delete",
                isDestructive: true);
            var owner = TopLevel.GetTopLevel(this) as Window;
            return await dlg.ShowDialog<bool>(owner!);
        };

        vm.NewSkillRequested += async () =>
        {
            var (name, description) = await NewSkillDialog.PromptAsync(TopLevel.GetTopLevel(this) as Window);
            if (name is null) return null;
            // Default new skills to Agent scope. The Scan list shows
            // both scopes regardless.
            return (name, description, SkillScope.Agent);
        };

        vm.UpdateReviewRequested += async info =>
        {
            // Same SkillAuditDialog as the import flow, just framed as
            // an update.
            var sandbox = new Synenia.App.Core.Services.Sandbox.SandboxService();
            var skillsSetting = (App.Current as App)?.Services?.GetService(typeof(SkillsSettings)) as SkillsSettings;
            var auditor = new Synenia.App.Core.Services.Skills.SkillSecurityAuditor(
                sandbox,
                (App.Current as App)?.Services?.GetService(typeof(Synenia.App.Core.Services.ConfigurationService))
                    as Synenia.App.Core.Services.ConfigurationService,
                pluginsRootResolver: () => skillsSetting?.AutoTrustDirectory);

            var vs = new System.Collections.Generic.List<Synenia.App.Avalonia.Views.Dialogs.FileAuditViewState>(info.Preview.Files.Count);
            foreach (var f in info.Preview.Files)
                vs.Add(new Synenia.App.Avalonia.Views.Dialogs.FileAuditViewState(f.RelativePath, f.Size, f.ContentSha256, f.GateKind));
            var audit = new Synenia.App.Avalonia.Views.Dialogs.SkillAuditDialog(skill_identifier: info.Skill.Identifier, skill_files: vs, audit_backend: auditor);
            var owner = TopLevel.GetTopLevel(this) as Window;
            await audit.ShowDialog(owner!);
            if (audit.UserApproved)
            {
                // Pin the user's decision in the trust db so the
                // SubagentStart hook sees a "user_approved" row when
                // the skill next fires and rewrites SKILL.md.
                try
                {
                    var pluginRoot = info.Skill.Scope == SkillScope.Agent ? skillsSetting?.AutoTrustDirectory ?? "" : "";
                    string? pluginDir;
                    if (string.IsNullOrEmpty(pluginRoot))
                    {
                        pluginDir = CombineWithinBase(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), ".claude", "skills"), info.Skill.Identifier);
                    }
                    else
                    {
                        pluginDir = CombineWithinBase(pluginRoot, info.Skill.Identifier);
                    }
                    if (pluginDir is not null)
                    {
                        var trustDb = Synenia.App.Core.Services.Skills.SkillTrustService.ComputeTrustDbPath(pluginDir);
                        if (trustDb is not null)
                            Synenia.App.Core.Services.Skills.SkillTrustService.RecordInstallation(trustDb, info.Preview.Source ?? "", info.Preview.CommitSha ?? "(direct_download)", pluginDir);
                    }
                }
                catch { /* best-effort */ }
                return true;
            }
            return false;
        };

        vm.RevertSnapshotRequested += async (skill, snapshots) =>
        {
            // Reverts to the newest snapshot — the one taken at the
            // last update — once the user confirms.
            if (snapshots.Count == 0)
                return null;
            var dlg = new ConfirmDialog();
            dlg.Configure(
                title: $"Revert {skill.Identifier}",
                message: $"Pick the snapshot to restore. The current version is preserved at <plugins>/backups/{{timestamp}}_{skill.Identifier}_reverted/ so the revert is itself reversible.",
                confirmButtonText: "Revert",
                isDestructive: true);
            var owner = TopLevel.GetTopLevel(this) as Window;
            var ok = await dlg.ShowDialog<bool>(owner!);
            return ok ? snapshots[0] : null;
        };

        vm.PropertyChanged += (_, e) =>
        {
        };
    }

    // The three lists share one SelectedRow: each list only pushes a row it holds, so a list that does not hold the
    // selected row (and shows no selection) cannot clear it.
    private void OnSkillListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox { SelectedItem: SkillRow row } && DataContext is SkillsManagerViewModel vm)
            vm.SelectedRow = row;
    }

    private async Task OpenImportDialogAsync(Window owner)
    {
        if (App.Current is not App app || app.Services is not { } sp) return;
        if (sp.GetService(typeof(SkillImportViewModel)) is not SkillImportViewModel vm) return;
        var skillsSettings = sp.GetService(typeof(SkillsSettings)) as SkillsSettings;
        var configService = sp.GetService(typeof(ConfigurationService)) as ConfigurationService;

        var dialog = new SkillImportDialog { DataContext = vm };
        vm.CloseRequested += () => dialog.Close(true);
        vm.ToastRequested += msg => dialog.ShowToast(msg);

        // The ViewModel was instantiated by DI without a back-reference
        // to the dialog. We wire fresh trust/audit per import-button
        // press.
        vm.SkillAuditRequested += async preview =>
        {
            // Check if the skill is already in our trust database.
            // If so, skip the review dialog — the user already
            // approved this exact source + commit SHA pair.
            var skillDir = preview.Skill.Identifier is null
                ? null
                : skillsSettings?.AutoTrustDirectory is not null
                    ? CombineWithinBase(skillsSettings.AutoTrustDirectory, preview.Skill.Identifier)
                    : CombineWithinBase(
                        System.IO.Path.Combine(
                            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                            ".claude", "skills"),
                        preview.Skill.Identifier);
            var trustDbPath = skillDir is not null
                ? System.IO.Path.Combine(skillDir, ".trust_db.json")
                : null;
            if (trustDbPath is not null && System.IO.File.Exists(trustDbPath))
            {
                // Trust DB proves the user already reviewed these
                // exact source + SHA + skill name triples, so we trust
                // the prior review and skip.
                var installations = SkillTrustService.GetInstallationRecords(trustDbPath);
                var matching = installations.FirstOrDefault(r =>
                    string.Equals(r.Source, preview.Source, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Sha, preview.CommitSha, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Name, preview.Skill.Identifier, StringComparison.OrdinalIgnoreCase));

                if (matching is not null)
                {
                    dialog.ShowToast($"Already reviewed and installed (SHA {preview.CommitSha})");
                    return false;
                }
            }

            // Check per-identifier trust: if user already whitelisted
            // this skill name from ANY source, skip the review.
            if (trustDbPath is not null)
            {
                var (ok, _) = SkillTrustService.VerifySkillAgainstTrustDb(
                    pluginRoot: System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(trustDbPath))!,
                    identifier: preview.Skill.Identifier ?? "",
                    referencePath: trustDbPath);
                if (ok)
                {
                    dialog.ShowToast("Already in trust database — skipping review");
                    return true;
                }
            }

            // Sources the user trusts (Skills:TrustedSources, and the Anthropic catalog) install without the
            // review; the audit's files and the source are still recorded.
            if (IsTrustedSource(preview.Source, configService))
            {
                if (trustDbPath is not null)
                    SkillTrustService.RecordInstallation(trustDbPath, preview.Source ?? "", preview.CommitSha ?? "(direct_download)",
                        System.IO.Path.GetDirectoryName(trustDbPath)!);
                dialog.ShowToast($"Trusted source {preview.Source}, installed without review");
                return true;
            }

            // Adapt the import-side SkillPreview into SkillAuditDialog's
            // parameter shape. The Dialog itself is platform-agnostic
            // (it lives in Synenia.App.Avalonia.Views); auditor + files
            // are the only thing we plumb in from here.
            var sandbox = new Synenia.App.Core.Services.Sandbox.SandboxService();
            var auditor = new Synenia.App.Core.Services.Skills.SkillSecurityAuditor(
                sandbox,
                configService,
                pluginsRootResolver: () => skillsSettings?.AutoTrustDirectory);

            // Convert CandidateFile[] (Import-side) to FileAuditViewState[]
            // (Dialog-side). Same logical fields.
            var viewStates = new System.Collections.Generic.List<Synenia.App.Avalonia.Views.Dialogs.FileAuditViewState>(preview.Files.Length);
            foreach (var f in preview.Files)
            {
                viewStates.Add(new Synenia.App.Avalonia.Views.Dialogs.FileAuditViewState(
                    f.RelativePath,
                    f.Size,
                    f.ContentSha256,
                    f.GateKind));
            }

            var audit = new Synenia.App.Avalonia.Views.Dialogs.SkillAuditDialog(
                skill_identifier: vm.Preview!.Skill.Identifier!,
                skill_files: viewStates,
                audit_backend: auditor);
            await audit.ShowDialog(owner);
            if (audit.UserApproved)
            {
                // Pin the user's decision in the trust db so the
                // SubagentStart hook sees a "user_approved" row when
                // it next fires and rewrites SKILL.md.
                if (trustDbPath is not null)
                    SkillTrustService.RecordInstallation(
                        trustDbPath,
                        vm.Preview!.Source ?? "",
                        vm.Preview!.CommitSha ?? "(direct_download)",
                        System.IO.Path.GetDirectoryName(trustDbPath)!);
                return true;
            }
            return false;
        };

        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Combines a skill identifier with its base folder, or returns null
    /// when the result would not lie inside that folder.
    /// </summary>
    private static string? CombineWithinBase(string baseDir, string identifier)
    {
        var root = System.IO.Path.GetFullPath(baseDir);
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, identifier));
        var rootWithSep = root.EndsWith(System.IO.Path.DirectorySeparatorChar) ? root : root + System.IO.Path.DirectorySeparatorChar;
        return full.StartsWith(rootWithSep, StringComparison.Ordinal)
            ? System.IO.Path.Combine(baseDir, identifier)
            : null;
    }

    private static bool IsTrustedSource(string? source, ConfigurationService? config)
    {
        var trusted = config?.GetList("Skills:TrustedSources") ?? [];
        var repo = NormalizeSourceForTrust(source ?? "").Split('?', '#')[0];
        return trusted.Append("anthropics/skills").Any(t => string.Equals(NormalizeSourceForTrust(t).TrimEnd('/'), repo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Strip the "https://" prefix and "@version" suffix so the same
    /// publisher's repo matches regardless of how the source is
    /// displayed. "https://host/tool@1.0" → "host/tool".
    /// </summary>
    private static string NormalizeSourceForTrust(string sourceUrl)
    {
        // Remove common protocol/registry prefixes that don't affect identity.
        var s = sourceUrl;
        if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = s[8..];
        // Remove version suffix (@v1.0.0 or @abc123) so the same repo
        // matches regardless of which version the user installs.
        var atIdx = s.IndexOf('@');
        if (atIdx > 0)
            s = s[..atIdx];
        return s;
    }
}
