namespace RemoteAccessManager.Protocol.Files;

/// <summary>The size and last write time a file must still have for a conditional operation to proceed.</summary>
public sealed record FileVersionCondition
{
    public long Size { get; init; }

    public DateTimeOffset LastWriteTimeUtc { get; init; }
}
