/*
 * Pairs a path with its listed entries; Entries defaults to an empty array, not null.
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record FileListResponse
{
    public string Path { get; init; } = string.Empty;

    public IReadOnlyList<FileListEntry> Entries { get; init; } = Array.Empty<FileListEntry>();
}
