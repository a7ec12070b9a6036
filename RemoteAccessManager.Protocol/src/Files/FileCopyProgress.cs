namespace RemoteAccessManager.Protocol.Files;

/// <summary>Incremental progress update for a file-copy operation.</summary>
public sealed record FileCopyProgress
{
    /// <summary>Total number of bytes copied so far.</summary>
    public long BytesCopied { get; init; }
}
