/*
 * Two-pane files workspace state. The active pane is named by a string that defaults to Left, and
 * favorite directory entries are kept alongside.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class FilesWorkspaceState
{
    public string ActivePane { get; set; } = "Left";

    public FilesWorkspacePaneState LeftPane { get; set; } = new();

    public FilesWorkspacePaneState RightPane { get; set; } = new();

    public List<FilesWorkspaceFavoriteDirectoryState> FavoriteDirectories { get; set; } = new();
}
