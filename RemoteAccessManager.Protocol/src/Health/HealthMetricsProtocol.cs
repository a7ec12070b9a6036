namespace RemoteAccessManager.Protocol.Health;

/// <summary>
/// Request payload asking an agent for one health metrics snapshot.
/// </summary>
public sealed record HealthMetricsRequestPayload
{
    /// <summary>
    /// Gets the server-generated request identifier.
    /// </summary>
    public string RequestId { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets the UTC time when the server sent the request.
    /// </summary>
    public DateTimeOffset SentAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Filesystem metrics reported for one disk.
/// </summary>
public sealed record HealthDiskMetricsPayload
{
    /// <summary>
    /// Gets the human-readable disk name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets the monitored drive root path.
    /// </summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether the drive can be measured.
    /// </summary>
    public bool IsReady { get; init; } = true;

    /// <summary>
    /// Gets the current status message.
    /// </summary>
    public string StatusMessage { get; init; } = "OK";

    /// <summary>
    /// Gets the total drive capacity in bytes.
    /// </summary>
    public long? TotalBytes { get; init; }

    /// <summary>
    /// Gets the available free space in bytes.
    /// </summary>
    public long? AvailableBytes { get; init; }

    /// <summary>
    /// Gets the percentage of used capacity from zero through 100.
    /// </summary>
    public double? UsedPercent { get; init; }
}

/// <summary>
/// Response payload answering one health metrics request.
/// </summary>
public sealed record HealthMetricsResponsePayload
{
    /// <summary>
    /// Gets the identifier of the request this answers.
    /// </summary>
    public string RequestId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the UTC time when the agent collected the metrics.
    /// </summary>
    public DateTimeOffset CollectedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets one entry per ready fixed drive.
    /// </summary>
    public List<HealthDiskMetricsPayload> Disks { get; init; } = [];
}
