using System.Text;
using System.Text.Json;
using RemoteAccessManager.Protocol.Framing;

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

/// <summary>
/// Encodes system-management messages as subframes whose payloads are the records above as JSON.
/// </summary>
public static class SystemProtocolCodec
{
    public static byte[] EncodeSnapshotRequest(SystemSnapshotRequestPayload payload)
        => BinarySubframeEncoder.EncodeJson((byte)SystemMessageType.SnapshotRequest, payload);

    public static byte[] EncodeSnapshotResponse(SystemSnapshotResponsePayload payload)
        => BinarySubframeEncoder.EncodeJson((byte)SystemMessageType.SnapshotResponse, payload);

    public static byte[] EncodeActionRequest(SystemActionRequestPayload payload)
        => BinarySubframeEncoder.EncodeJson((byte)SystemMessageType.ActionRequest, payload);

    public static byte[] EncodeActionResponse(SystemActionResponsePayload payload)
        => BinarySubframeEncoder.EncodeJson((byte)SystemMessageType.ActionResponse, payload);

    public static byte[] EncodeError(string message)
        => BinarySubframeEncoder.Encode((byte)SystemMessageType.Error, Encoding.UTF8.GetBytes(message));

    public static T Decode<T>(SystemMessage message)
        => JsonSerializer.Deserialize<T>(message.Payload.Span)
           ?? throw new InvalidDataException($"The {message.MessageType} payload is empty.");
}
