namespace RemoteAccessManager.Protocol.SystemManagement;

public sealed record SystemCapabilities
{
    public string OperatingSystem { get; init; } = string.Empty;
    public string OperatingSystemVersion { get; init; } = string.Empty;
    public string ServiceManager { get; init; } = string.Empty;
    public bool IsElevated { get; init; }
    public bool CanListNetwork { get; init; }
    public bool CanListProcesses { get; init; }
    public bool CanListServices { get; init; }
    public bool CanTerminateProcesses { get; init; }
    public bool CanControlServices { get; init; }
}

public sealed record SystemSnapshotRequestPayload
{
    public string RequestId { get; init; } = Guid.NewGuid().ToString("D");
    public bool IncludeNetwork { get; init; } = true;
    public bool IncludeUdp { get; init; } = true;
    public bool IncludeProcesses { get; init; } = true;
    public bool IncludeServices { get; init; } = true;
}
