/*
 * Carries one running byte count for an archive extraction in progress.
 */
namespace RemoteAccessManager.Protocol.Files;

public sealed record FileExtractArchiveProgress
{
    public long BytesProcessed { get; init; }
}
