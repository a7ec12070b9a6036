using System.Buffers.Binary;

namespace RemoteAccessManager.Protocol.Framing;

/// <summary>
/// One RENTALIA frame: a 24-byte little-endian header (magic, version, type, stream id, payload length,
/// 8 reserved bytes), then the payload.
/// </summary>
public sealed record RentaliaFrame(RentaliaMessageType MessageType, uint StreamId, ReadOnlyMemory<byte> Payload)
{
    public static byte[] Encode(RentaliaMessageType messageType, uint streamId, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > RentaliaConstants.MaxFramePayload)
        {
            throw PayloadTooLarge(payload.Length);
        }

        var frame = new byte[RentaliaConstants.HeaderLength + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0), RentaliaConstants.Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), RentaliaConstants.Version);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6), (ushort)messageType);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8), streamId);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(12), payload.Length);
        payload.CopyTo(frame.AsSpan(RentaliaConstants.HeaderLength));
        return frame;
    }

    internal static RentaliaProtocolException PayloadTooLarge(long length) => new(
        RentaliaErrorCode.PayloadTooLarge,
        $"A RENTALIA frame payload of {length} bytes exceeds {RentaliaConstants.MaxFramePayload} bytes.");
}

/// <summary>
/// Reads RENTALIA frames from transport chunks; bad magic, version or length raise a <see cref="RentaliaProtocolException"/>.
/// </summary>
public sealed class RentaliaFrameReader : ChunkedDecoder<RentaliaFrame>
{
    protected override bool TryDecode(ReadOnlySpan<byte> buffered, out RentaliaFrame item, out int consumed)
    {
        item = null!;
        consumed = 0;
        if (buffered.Length < RentaliaConstants.HeaderLength)
        {
            return false;
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(buffered) != RentaliaConstants.Magic)
        {
            throw new RentaliaProtocolException(RentaliaErrorCode.InvalidMagic, "The RENTALIA frame has an invalid magic value.");
        }

        var version = BinaryPrimitives.ReadUInt16LittleEndian(buffered[4..]);
        if (version != RentaliaConstants.Version)
        {
            throw new RentaliaProtocolException(RentaliaErrorCode.UnsupportedVersion, $"RENTALIA frame version {version} is not supported.");
        }

        var length = BinaryPrimitives.ReadUInt32LittleEndian(buffered[12..]);
        if (length > RentaliaConstants.MaxFramePayload)
        {
            throw RentaliaFrame.PayloadTooLarge(length);
        }

        consumed = RentaliaConstants.HeaderLength + (int)length;
        if (buffered.Length < consumed)
        {
            return false;
        }

        item = new RentaliaFrame(
            (RentaliaMessageType)BinaryPrimitives.ReadUInt16LittleEndian(buffered[6..]),
            BinaryPrimitives.ReadUInt32LittleEndian(buffered[8..]),
            buffered[RentaliaConstants.HeaderLength..consumed].ToArray());
        return true;
    }
}
