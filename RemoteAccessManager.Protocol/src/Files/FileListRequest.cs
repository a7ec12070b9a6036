/*
 * Names the path to list; it defaults to an empty string.
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record FileListRequest
{
    public string Path { get; init; } = string.Empty;
}
