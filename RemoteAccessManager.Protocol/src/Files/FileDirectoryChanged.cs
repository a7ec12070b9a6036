/*
 * Reports a change under a directory; FullPath and OldFullPath may be null, and Kind defaults to
 * "Changed".
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record FileDirectoryChanged
{
    public string DirectoryPath { get; init; } = string.Empty;

    public string? FullPath { get; init; }

    public string Kind { get; init; } = "Changed";

    public string? OldFullPath { get; init; }
}
