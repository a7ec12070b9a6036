/*
 * Per-direction rates in bytes per second, alongside the running byte totals.
 */
namespace RemoteAccessManager.Core.Models;

public readonly record struct NetworkTrafficRate(
    double ReceivedBytesPerSecond,
    double TransmittedBytesPerSecond,
    long TotalReceivedBytes,
    long TotalTransmittedBytes);

/// <summary>
/// One rate for all traffic, plus RDP transport, SSH and SMB payloads.
/// </summary>
public readonly record struct NetworkTrafficSnapshot(
    NetworkTrafficRate Total,
    NetworkTrafficRate RdpTransport,
    NetworkTrafficRate SshPayload,
    NetworkTrafficRate SmbPayload);
