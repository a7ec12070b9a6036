/*
 * State of a single files tab: plugin ids, tab id, local or connection target, current directory
 * with its history lists, transport, custom title and a navigation lock flag. Nullable strings
 * mean unset, and new instances start with empty history lists.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class FilesWorkspaceTabState
{
    public string? PluginId { get; set; }

    public string? PluginProviderId { get; set; }

    public string? TabId { get; set; }

    public bool IsPrimary { get; set; }

    public bool IsLocal { get; set; }

    public string? ConnectionId { get; set; }

    public string? CurrentDirectoryPath { get; set; }

    public List<string> DirectoryHistory { get; set; } = new();

    public List<string> BackDirectoryHistory { get; set; } = new();

    public List<string> ForwardDirectoryHistory { get; set; } = new();

    public string? FileTransport { get; set; }

    public string? CustomTitle { get; set; }

    public bool IsNavigationLocked { get; set; }
}
