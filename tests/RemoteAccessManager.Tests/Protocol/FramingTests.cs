using System.Text;
using RemoteAccessManager.Protocol;
using RemoteAccessManager.Protocol.Files;
using RemoteAccessManager.Protocol.Framing;

namespace RemoteAccessManager.Tests.Protocol;

public sealed class FramingTests
{
    private static IEnumerable<byte[][]> Splits(byte[] bytes) =>
        Enumerable.Range(0, bytes.Length + 1).Select(at => new[] { bytes[..at], bytes[at..] })
            .Append(bytes.Select(value => new[] { value }).ToArray());

    [Fact]
    public void FramesDecodeTheSameWhateverTheSplit()
    {
        var bytes = RentaliaFrame.Encode(RentaliaMessageType.Hello, 0, "{}"u8)
            .Concat(RentaliaFrame.Encode(RentaliaMessageType.Data, 7, "payload"u8))
            .Concat(RentaliaFrame.Encode(RentaliaMessageType.CloseStream, 7, []))
            .ToArray();
        Assert.Equal(0u, BitConverter.ToUInt64(bytes, 16));

        foreach (var chunks in Splits(bytes))
        {
            var reader = new RentaliaFrameReader();
            var frames = chunks.SelectMany(chunk => reader.Feed(chunk)).ToArray();
            Assert.Equal(
                [(RentaliaMessageType.Hello, 0u, "{}"), (RentaliaMessageType.Data, 7u, "payload"), (RentaliaMessageType.CloseStream, 7u, "")],
                frames.Select(frame => (frame.MessageType, frame.StreamId, Encoding.UTF8.GetString(frame.Payload.Span))));
        }
    }

    [Fact]
    public void SubframesDecodeTheSameWhateverTheSplit()
    {
        var bytes = BinarySubframeEncoder.Encode(1, "a"u8).Concat(BinarySubframeEncoder.EncodeJson(2, new { x = 1 })).Concat(BinarySubframeEncoder.Encode(3, [])).ToArray();

        foreach (var chunks in Splits(bytes))
        {
            var decoder = new BinarySubframeDecoder();
            Assert.Equal(
                [(1, "a"), (2, """{"x":1}"""), (3, "")],
                chunks.SelectMany(chunk => decoder.Feed(chunk)).Select(subframe => ((int)subframe.MessageType, Encoding.UTF8.GetString(subframe.Payload.Span))));
        }
    }

    [Fact]
    public void OversizedFramesAreRefused()
    {
        var tooLarge = new byte[RentaliaConstants.MaxFramePayload + 1];
        Assert.Equal(RentaliaErrorCode.PayloadTooLarge, Assert.Throws<RentaliaProtocolException>(() => RentaliaFrame.Encode(RentaliaMessageType.Data, 1, tooLarge)).ErrorCode);

        var header = RentaliaFrame.Encode(RentaliaMessageType.Data, 1, []);
        BitConverter.TryWriteBytes(header.AsSpan(12), RentaliaConstants.MaxFramePayload + 1);
        Assert.Equal(RentaliaErrorCode.PayloadTooLarge, Assert.Throws<RentaliaProtocolException>(() => new RentaliaFrameReader().Feed(header)).ErrorCode);
    }

    [Fact]
    public void OwnershipReaderNamesTheOwnerOfAFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            var ownership = new UnixFileOwnershipReader().Read(path);
            Assert.StartsWith(Environment.UserName + " (", ownership!.Owner);
            Assert.Matches(@"\(\d+\)$", ownership.Group);
            Assert.Null(new UnixFileOwnershipReader().Read(path + ".missing"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
