/*
 * Pairs a favorite directory path with a shortcut key; both default to empty strings.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class FilesWorkspaceFavoriteDirectoryShortcutState
{
    public string Path { get; set; } = string.Empty;

    public string Key { get; set; } = string.Empty;
}
