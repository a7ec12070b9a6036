namespace RemoteAccessManager.Protocol.Files;

/// <summary>Final result for a file-copy operation.</summary>
public sealed record FileCopyComplete
{
    /// <summary>Total number of bytes copied.</summary>
    public long TotalBytes { get; init; }
}
