/*
 * Describes one entry of a listing; Type is a free-form string that defaults to "file".
 */
namespace RemoteAccessManager.Protocol.Files;

using System.IO;

public sealed record FileListEntry
{
    public string Name { get; init; } = string.Empty;

    public string FullPath { get; init; } = string.Empty;

    public string Type { get; init; } = "file";

    public long Size { get; init; }

    public DateTimeOffset CreationTimeUtc { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }

    /// <summary>
    /// Nullable, so absent attributes can be told apart from FileAttributes.None.
    /// </summary>
    public FileAttributes? Attributes { get; init; }

    public bool IsSymbolicLink { get; init; }

    /// <summary>
    /// Nullable, so a missing Unix mode can be told apart from mode 0.
    /// </summary>
    public int? UnixMode { get; init; }

    /// <summary>
    /// Owner and Group default to empty strings rather than null.
    /// </summary>
    public string Owner { get; init; } = string.Empty;

    public string Group { get; init; } = string.Empty;
}
