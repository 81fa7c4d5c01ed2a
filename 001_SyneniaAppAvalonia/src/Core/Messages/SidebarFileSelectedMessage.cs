namespace Synenia.App.Core.Messages;

/// <summary>Sent when a file is picked in the sidebar's tree; the shell switches to the editor.</summary>
public sealed record SidebarFileSelectedMessage(string FilePath);
