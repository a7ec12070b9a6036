using System.Text.Json;
using RemoteAccessManager.Protocol;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Framing;

namespace RemoteAccessManager.Tests.Protocol;

/// <summary>The far end of a transport, read and written frame by frame by the test itself.</summary>
internal sealed class RawPeer(IRentaliaTransport transport)
{
    private readonly RentaliaFrameReader _reader = new();
    private readonly IAsyncEnumerator<ReadOnlyMemory<byte>> _chunks = transport.ReceiveAsync(default).GetAsyncEnumerator();
    private readonly Queue<RentaliaFrame> _frames = new();

    public async Task<RentaliaFrame> ReadAsync()
    {
        while (_frames.Count == 0)
        {
            Assert.True(await _chunks.MoveNextAsync());
            foreach (var frame in _reader.Feed(_chunks.Current)) _frames.Enqueue(frame);
        }

        return _frames.Dequeue();
    }

    public async Task<T> ReadAsync<T>(RentaliaMessageType messageType)
    {
        var frame = await ReadAsync();
        Assert.Equal(messageType, frame.MessageType);
        return JsonSerializer.Deserialize<T>(frame.Payload.Span)!;
    }

    public ValueTask SendAsync(byte[] bytes) => transport.SendAsync(bytes, default);

    public ValueTask SendAsync<T>(RentaliaMessageType messageType, T payload) =>
        SendAsync(RentaliaFrame.Encode(messageType, 0, JsonSerializer.SerializeToUtf8Bytes(payload)));
}
