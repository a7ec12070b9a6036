/*
 * Holds a file's Unix owner and group names; either may be null.
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record UnixFileOwnership(
    string? Owner,
    string? Group);
