/*
 * Describes a local file by its path, display name, size and last write time.
 */
namespace RemoteAccessManager.Core.Models;

public sealed record ClipboardFileReference(
    string LocalPath,
    string DisplayName,
    long Size,
    DateTimeOffset LastWriteTimeUtc);
