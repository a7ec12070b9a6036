/*
 * Received and transmitted byte counts for an embedded RDP session.
 */
namespace RemoteAccessManager.Core.Models;

public readonly record struct EmbeddedRdpNetworkStatistics(
    ulong ReceivedBytes,
    ulong TransmittedBytes);
