/*
 * Defines the channel state values and the contracts for a per-session transport. The factory
 * reports status for an embedded RDP session or creates a transport from it. The transport exposes
 * its current status, raises StatusChanged, and lets callers await the open state.
 */
using RemoteAccessManager.Core.Interfaces;
using RemoteAccessManager.Protocol.Abstractions;

namespace RemoteAccessManager.RdpNative.Transport;

public enum RentaliaDvcChannelState
{
    /// <summary>
    /// Zero maps to Unknown, so a default-initialized state reads as Unknown.
    /// </summary>
    Unknown = 0,
    Unavailable = 1,
    Connecting = 2,
    Open = 3,
    Closed = 4,
    Faulted = 5
}

public interface IRentaliaDvcSessionTransport : IRentaliaTransport, IAsyncDisposable
{
    RentaliaDvcAdapterStatus Status { get; }

    event EventHandler<RentaliaDvcAdapterStatus> StatusChanged;

    Task WaitForOpenAsync(CancellationToken cancellationToken);
}

public interface IRentaliaDvcSessionTransportFactory
{
    RentaliaDvcAdapterStatus GetStatus(IEmbeddedRdpSession session);

    IRentaliaDvcSessionTransport Create(IEmbeddedRdpSession session);
}
