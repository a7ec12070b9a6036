using System.Buffers.Binary;
using System.Text;
using RemoteAccessManager.RdpNative.Transport;

namespace RemoteAccessManager.Tests.RdpNative;

public sealed class DvcPduDecoderTests
{
    private static byte[] Pdu(int declaredLength, uint flags, string body)
    {
        var pdu = new byte[8 + Encoding.ASCII.GetByteCount(body)];
        BinaryPrimitives.WriteInt32LittleEndian(pdu, declaredLength);
        BinaryPrimitives.WriteUInt32LittleEndian(pdu.AsSpan(4), flags);
        Encoding.ASCII.GetBytes(body, pdu.AsSpan(8));
        return pdu;
    }

    private static string[] Feed(RentaliaDvcPduDecoder decoder, params byte[][] reads) =>
        reads.SelectMany(read => decoder.Feed(read)).Select(payload => Encoding.ASCII.GetString(payload)).ToArray();

    [Fact]
    public void WholeAndSplitMessagesAreReassembled()
    {
        var decoder = new RentaliaDvcPduDecoder();
        Assert.Equal(["hello", "x"], Feed(decoder, [.. Pdu(5, 3, "hello"), .. Pdu(1, 3, "x")]));

        var whole = Pdu(6, 3, "abcdef");
        Assert.Equal(["abcdef"], Feed(decoder, whole[..3], whole[3..9], whole[9..]));

        Assert.Equal(["abcdef"], Feed(decoder, Pdu(6, 1, "ab"), Pdu(6, 0, "cd"), Pdu(6, 2, "ef")));
        Assert.Empty(Feed(decoder, Pdu(6, 0, "orphan")));
    }

    [Fact]
    public void DeclaredLengthMustMatchTheReassembledMessage()
    {
        var decoder = new RentaliaDvcPduDecoder();
        Assert.Throws<IOException>(() => Feed(decoder, Pdu(3, 1, "ab"), Pdu(3, 2, "cd")));
        Assert.Throws<IOException>(() => Feed(decoder, Pdu(6, 1, "ab"), Pdu(6, 2, "cd")));
        Assert.Equal(["ok"], Feed(decoder, Pdu(2, 3, "ok")));
    }
}
