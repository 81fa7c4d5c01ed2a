/*
 * Shows a skill's files for review before install or update and records whether the user approves.
 * FileAuditViewState carries one file's path, size, SHA-256 and gate kind, plus a one-line
 * summary. The window shows an intro line and the auditor's findings above a scrolling list of
 * every file, with Cancel and Approve buttons below. Only the Approve click sets UserApproved.
 * Cancel, Escape or closing the window leave it false. The auditor given to the constructor stays
 * reachable through AuditBackend.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Synenia.App.Core.Services.Skills;

namespace Synenia.App.Avalonia.Views.Dialogs;

/// <summary>A file of a skill under review.</summary>
public sealed record FileAuditViewState(string RelativePath, long Size, string ContentSha256, string GateKind)
{
    /// <summary>
    /// For example, gate kind "script", size 12345 and hash "abcdef0123456789" give "script ·
    /// 12,345 bytes · abcdef012345" in a culture that groups digits with commas. A hash shorter
    /// than 12 characters is shown whole instead of throwing.
    /// </summary>
    public string Summary => $"{GateKind} · {Size:N0} bytes · {ContentSha256[..Math.Min(12, ContentSha256.Length)]}";
}

/// <summary>Security review of a skill's files before install or update; UserApproved tells the caller the user's decision.</summary>
public class SkillAuditDialog : Window
{
    public bool UserApproved { get; private set; }
    public SkillSecurityAuditor AuditBackend { get; }

    public SkillAuditDialog(string skill_identifier, List<FileAuditViewState> skill_files, SkillSecurityAuditor audit_backend)
    {
        AuditBackend = audit_backend;
        Title = $"Review skill {skill_identifier}";
        Width = 640;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this[!BackgroundProperty] = new DynamicResourceExtension("ContentBackground");
        var approve = new Button { Content = "Approve and install", Padding = new Thickness(20, 8, 20, 8) };
        // Approve is not a default button, so Enter does not approve; only a click sets
        // UserApproved before the window closes.
        approve.Click += (_, _) => { UserApproved = true; Close(); };
        var reject = new Button { Content = "Cancel", Padding = new Thickness(20, 8, 20, 8), IsCancel = true };
        reject.Click += (_, _) => Close();
        // DockPanel places its children in order. The intro and the findings stack at the top, the
        // buttons sit at the bottom, and the ScrollViewer, added last, fills the rest. This way
        // only the file list scrolls inside the fixed 640×480 window. The findings come from the
        // auditor, which is given each file's path, size and gate kind but not its hash; it writes
        // one finding per line.
        Content = new DockPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Text = $"{skill_identifier} brings {skill_files.Count} file(s). Check them before you approve.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12),
                },
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Text = string.Join("\n", audit_backend.Findings(skill_files.Select(f => (f.RelativePath, f.Size, f.GateKind)))),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 12),
                    [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("StatusWarning"),
                },
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 12, 0, 0),
                    Children = { reject, approve },
                },
                new ScrollViewer
                {
                    Content = new ItemsControl
                    {
                        ItemsSource = skill_files,
                        ItemTemplate = new FuncDataTemplate<FileAuditViewState>((file, _) => new StackPanel
                        {
                            Margin = new Thickness(0, 0, 0, 6),
                            Children =
                            {
                                new TextBlock { Text = file?.RelativePath, FontWeight = FontWeight.SemiBold },
                                new TextBlock { Text = file?.Summary, FontSize = 11, Opacity = 0.7 },
                            },
                        }),
                    },
                },
            },
        };
    }
}
