/*
 * Contract for one logical stream, identified by a numeric id and protocol name, that sends byte
 * chunks, yields received chunks asynchronously, and closes.
 */
namespace RemoteAccessManager.Protocol.Abstractions;

public interface IRentaliaStream
{
    uint StreamId { get; }

    string Protocol { get; }

    ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync(CancellationToken cancellationToken);

    ValueTask CloseAsync(CancellationToken cancellationToken);
}
