/*
 * One history entry for a secret reference: the reference string, a display name and the time it
 * was last used. Both strings default to empty.
 */
namespace RemoteAccessManager.Core.Models;

public sealed record OnePasswordReferenceHistoryEntry
{
    public string Reference { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public DateTimeOffset LastUsedUtc { get; init; }
}
