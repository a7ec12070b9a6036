/*
 * Favorite directories for one endpoint key, with global paths and shortcut keys. New instances
 * start with empty lists rather than null.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class FilesWorkspaceFavoriteDirectoryState
{
    public string EndpointKey { get; set; } = string.Empty;

    public List<string> Paths { get; set; } = new();

    public List<string> GlobalPaths { get; set; } = new();

    public List<FilesWorkspaceFavoriteDirectoryShortcutState> ShortcutKeys { get; set; } = new();
}
