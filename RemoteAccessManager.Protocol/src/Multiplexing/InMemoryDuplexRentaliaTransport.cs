/*
 * Connects two endpoints in memory so that bytes one sends arrive, in order, on the other's
 * receive stream. CreateLinkedPair gives each transport its own unbounded channel as inbound and
 * points each at the other, so SendAsync writes into the peer's channel while ReceiveAsync drains
 * its own.
 */
using RemoteAccessManager.Protocol.Abstractions;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace RemoteAccessManager.Protocol.Multiplexing;

public sealed class InMemoryDuplexRentaliaTransport : IRentaliaTransport
{
    private readonly Channel<byte[]> _inbound;
    private InMemoryDuplexRentaliaTransport? _peer;

    private InMemoryDuplexRentaliaTransport(Channel<byte[]> inbound)
    {
        _inbound = inbound;
    }

    public static (IRentaliaTransport Left, IRentaliaTransport Right) CreateLinkedPair()
    {
        var leftChannel = Channel.CreateUnbounded<byte[]>();
        var rightChannel = Channel.CreateUnbounded<byte[]>();
        var left = new InMemoryDuplexRentaliaTransport(leftChannel);
        var right = new InMemoryDuplexRentaliaTransport(rightChannel);
        left._peer = right;
        right._peer = left;
        return (left, right);
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        if (_peer is null)
        {
            throw new InvalidOperationException("The in-memory transport peer has not been attached.");
        }

        // The bytes are copied so the caller may reuse its buffer as soon as the send returns.
        var copy = data.ToArray();
        return _peer._inbound.Writer.WriteAsync(copy, cancellationToken);
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Each wake-up drains every queued frame before waiting again; the loop ends once the
        // channel is completed and empty, or throws on cancellation.
        while (await _inbound.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (_inbound.Reader.TryRead(out var frame))
            {
                yield return frame;
            }
        }
    }
}
