/*
 * Contract for the underlying byte channel, which sends a buffer and yields received buffers as an
 * asynchronous sequence.
 */
namespace RemoteAccessManager.Protocol.Abstractions;

public interface IRentaliaTransport
{
    ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync(CancellationToken cancellationToken);
}
