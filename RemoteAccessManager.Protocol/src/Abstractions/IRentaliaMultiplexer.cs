/*
 * Declares a multiplexer that is started once, opens streams by protocol name with optional
 * metadata, and accepts one handler per protocol name.
 */
namespace RemoteAccessManager.Protocol.Abstractions;

public interface IRentaliaMultiplexer
{
    Task StartAsync(CancellationToken cancellationToken);

    Task<IRentaliaStream> OpenStreamAsync(string protocol, object? metadata, CancellationToken cancellationToken);

    void RegisterProtocolHandler(string protocol, IRentaliaProtocolHandler handler);
}
