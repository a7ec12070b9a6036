namespace RemoteAccessManager.Protocol.Files;

/// <summary>Incremental progress update for an archive-creation operation.</summary>
public sealed record FileCreateArchiveProgress
{
    /// <summary>Total number of bytes processed so far.</summary>
    public long BytesProcessed { get; init; }
}
