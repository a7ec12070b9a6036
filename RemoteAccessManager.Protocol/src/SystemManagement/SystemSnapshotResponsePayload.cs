/*
 * Record carrying one system snapshot reply; its properties are init-only and default to empty
 * values, so unset lists arrive empty rather than null.
 */
namespace RemoteAccessManager.Protocol.SystemManagement;

public sealed record SystemSnapshotResponsePayload
{
    public string RequestId { get; init; } = string.Empty;
    /// <summary>
    /// Unless set, this holds the instant the record was constructed.
    /// </summary>
    public DateTimeOffset CollectedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public SystemCapabilities Capabilities { get; init; } = new();
    public List<SystemNetworkEndpoint> NetworkEndpoints { get; init; } = [];
    public List<SystemProcessInfo> Processes { get; init; } = [];
    public List<SystemServiceInfo> Services { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
}
