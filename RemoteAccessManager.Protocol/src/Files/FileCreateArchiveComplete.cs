namespace RemoteAccessManager.Protocol.Files;

/// <summary>Final result for an archive-creation operation.</summary>
public sealed record FileCreateArchiveComplete
{
    /// <summary>Created archive path.</summary>
    public required string ArchivePath { get; init; }

    /// <summary>Archive size in bytes.</summary>
    public long ArchiveSize { get; init; }
}
