using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RemoteAccessManager.Protocol.Abstractions;

namespace RemoteAccessManager.Protocol.Framing;

/// <summary>
/// One subframe inside a stream: 1 byte message type, 4 bytes little-endian payload length, the payload.
/// </summary>
public sealed record BinarySubframe(byte MessageType, ReadOnlyMemory<byte> Payload);

public static class BinarySubframeEncoder
{
    public const int HeaderLength = 5;

    public static byte[] Encode(byte messageType, ReadOnlySpan<byte> payload)
    {
        var subframe = new byte[HeaderLength + payload.Length];
        subframe[0] = messageType;
        BinaryPrimitives.WriteInt32LittleEndian(subframe.AsSpan(1), payload.Length);
        payload.CopyTo(subframe.AsSpan(HeaderLength));
        return subframe;
    }

    public static byte[] EncodeJson<T>(byte messageType, T payload)
        => Encode(messageType, JsonSerializer.SerializeToUtf8Bytes(payload));
}

public sealed class BinarySubframeDecoder : ChunkedDecoder<BinarySubframe>
{
    protected override bool TryDecode(ReadOnlySpan<byte> buffered, out BinarySubframe item, out int consumed)
    {
        item = null!;
        consumed = 0;
        if (buffered.Length < BinarySubframeEncoder.HeaderLength)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(buffered[1..]);
        if (length < 0)
        {
            throw new RentaliaProtocolException(RentaliaErrorCode.InvalidFrame, $"A subframe declared a negative length of {length}.");
        }

        if (buffered.Length - BinarySubframeEncoder.HeaderLength < length)
        {
            return false;
        }

        consumed = BinarySubframeEncoder.HeaderLength + length;
        item = new BinarySubframe(buffered[0], buffered[BinarySubframeEncoder.HeaderLength..consumed].ToArray());
        return true;
    }
}

public static class BinarySubframeStreamExtensions
{
    /// <summary>Yields each whole subframe a stream carries, whatever the chunking, until the stream ends.</summary>
    public static async IAsyncEnumerable<BinarySubframe> ReadSubframesAsync(this IRentaliaStream stream, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var decoder = new BinarySubframeDecoder();
        await foreach (var chunk in stream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var subframe in decoder.Feed(chunk))
            {
                yield return subframe;
            }
        }
    }
}
