namespace RemoteAccessManager.Protocol.SystemManagement;

public sealed record SystemActionRequestPayload
{
    public string RequestId { get; init; } = Guid.NewGuid().ToString("D");
    public SystemActionKind Action { get; init; }
    public int? ProcessId { get; init; }
    public string? ServiceName { get; init; }
}

public sealed record SystemActionResponsePayload
{
    public string RequestId { get; init; } = string.Empty;
    public bool Succeeded { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed record SystemNetworkEndpoint
{
    public string Protocol { get; init; } = string.Empty;
    public string LocalAddress { get; init; } = string.Empty;
    public int LocalPort { get; init; }
    public string? RemoteAddress { get; init; }
    public int? RemotePort { get; init; }
    public string State { get; init; } = string.Empty;
}

public sealed record SystemProcessInfo
{
    public int ProcessId { get; init; }
    public string Name { get; init; } = string.Empty;
    public long WorkingSetBytes { get; init; }
    public DateTimeOffset? StartTimeUtc { get; init; }
}

public sealed record SystemServiceInfo
{
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string StartType { get; init; } = string.Empty;
}
