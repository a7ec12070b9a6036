/*
 * Payloads that the owning multiplexer receives are copied into an unbounded channel, and a shared
 * byte counter caps how much may wait there. ReadAllAsync drains the channel and lowers that
 * counter as each chunk is yielded. Sends and local closes are passed to the owner. One _closed
 * flag is set by local close, remote completion or fault, and once it is set, further queuing and
 * sending fail.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Framing;

namespace RemoteAccessManager.Protocol.Multiplexing;

/// <summary>
/// Logical application stream multiplexed over a RENTALIA transport.
/// </summary>
internal sealed class RentaliaStream : IRentaliaStream
{
    private readonly RentaliaMultiplexer _owner;
    private readonly Channel<byte[]> _channel;
    private readonly int _maxBufferedBytes;
    /// <summary>
    /// Zero while open and one after any close path; it is read and written with Interlocked and
    /// Volatile because several threads touch it.
    /// </summary>
    private int _closed;
    /// <summary>
    /// Counts bytes that have been queued but not yet yielded to a reader.
    /// </summary>
    private int _pendingBytes;

    /// <summary>
    /// Initializes a new stream instance.
    /// </summary>
    /// <param name="owner">Owning multiplexer.</param>
    /// <param name="streamId">Immutable stream identifier.</param>
    /// <param name="protocol">Negotiated application protocol.</param>
    /// <param name="maxBufferedBytes">Maximum buffered inbound payload bytes.</param>
    public RentaliaStream(RentaliaMultiplexer owner, uint streamId, string protocol, int maxBufferedBytes)
    {
        _owner = owner;
        StreamId = streamId;
        Protocol = protocol;
        // A zero or negative limit is raised to one byte.
        _maxBufferedBytes = Math.Max(1, maxBufferedBytes);
        _channel = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
    }

    /// <inheritdoc />
    public uint StreamId { get; }

    /// <inheritdoc />
    public string Protocol { get; }

    /// <inheritdoc />
    public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        ThrowIfClosed();
        return _owner.SendStreamDataAsync(StreamId, data, cancellationToken);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (await _channel.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
        {
            while (_channel.Reader.TryRead(out var bytes))
            {
                // The count drops as soon as a chunk is handed out, so the limit covers only data
                // still waiting in the channel.
                Interlocked.Add(ref _pendingBytes, -bytes.Length);
                yield return bytes;
            }
        }
    }

    /// <inheritdoc />
    public async ValueTask CloseAsync(CancellationToken cancellationToken)
    {
        // Only the first caller completes the channel and notifies the owner, so later calls do
        // nothing.
        if (Interlocked.Exchange(ref _closed, 1) is not 0)
        {
            return;
        }

        _channel.Writer.TryComplete();
        await _owner.CloseStreamAsync(StreamId, cancellationToken).ConfigureAwait(false);
    }

    internal ValueTask QueueRemotePayloadAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Volatile.Read(ref _closed) is not 0)
        {
            throw new ChannelClosedException();
        }

        var copy = payload.ToArray();
        // The bytes are reserved before the check, so concurrent writers cannot both pass: with a
        // limit of 1000, 900 pending and a 200-byte payload, the total is 1100, the reservation is
        // undone and the call throws.
        var buffered = Interlocked.Add(ref _pendingBytes, copy.Length);
        if (buffered > _maxBufferedBytes)
        {
            Interlocked.Add(ref _pendingBytes, -copy.Length);
            throw new RentaliaProtocolException(
                RentaliaErrorCode.InvalidFrame,
                $"RENTALIA stream {StreamId} exceeded the buffered receive limit of {_maxBufferedBytes} bytes.");
        }

        if (_channel.Writer.TryWrite(copy))
        {
            return ValueTask.CompletedTask;
        }

        // TryWrite fails once the writer is completed, so the reservation is returned before
        // throwing.
        Interlocked.Add(ref _pendingBytes, -copy.Length);
        throw new ChannelClosedException();
    }

    internal void CompleteRemote()
    {
        // Unlike CloseAsync, this does not notify the owner.
        Interlocked.Exchange(ref _closed, 1);
        _channel.Writer.TryComplete();
    }

    internal void CompleteFaulted(Exception exception)
    {
        Interlocked.Exchange(ref _closed, 1);
        // Readers see this exception once the remaining chunks are drained.
        _channel.Writer.TryComplete(exception);
    }

    private void ThrowIfClosed()
    {
        if (Volatile.Read(ref _closed) is not 0)
        {
            throw new RentaliaProtocolException(RentaliaErrorCode.StreamClosed, $"RENTALIA stream {StreamId} is closed.");
        }
    }
}
