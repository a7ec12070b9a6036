/*
 * Describes deleting one path, with a recursion flag and an optional expected-version condition.
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record FileDeleteRequest
{
    public string Path { get; init; } = string.Empty;

    public bool Recursive { get; init; }

    public FileVersionCondition? ExpectedVersion { get; init; }
}
