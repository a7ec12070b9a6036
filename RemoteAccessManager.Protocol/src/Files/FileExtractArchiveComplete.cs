/*
 * Carries one total byte count for a completed archive extraction.
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record FileExtractArchiveComplete
{
    public long TotalBytes { get; init; }
}
