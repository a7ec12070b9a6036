namespace RemoteAccessManager.Protocol.Framing;

/// <summary>
/// Buffers transport chunks and decodes every whole item they hold, whatever the chunking.
/// </summary>
public abstract class ChunkedDecoder<T>
{
    private byte[] _buffer = new byte[256];
    private int _count;

    public IReadOnlyList<T> Feed(ReadOnlyMemory<byte> chunk)
    {
        if (_buffer.Length < _count + chunk.Length)
        {
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _count + chunk.Length));
        }

        chunk.Span.CopyTo(_buffer.AsSpan(_count));
        _count += chunk.Length;

        var items = new List<T>();
        var offset = 0;
        while (TryDecode(_buffer.AsSpan(offset, _count - offset), out var item, out var consumed))
        {
            items.Add(item);
            offset += consumed;
        }

        _buffer.AsSpan(offset, _count - offset).CopyTo(_buffer);
        _count -= offset;
        return items;
    }

    /// <summary>Decodes one item from the start of <paramref name="buffered"/>, or returns false until more bytes arrive.</summary>
    protected abstract bool TryDecode(ReadOnlySpan<byte> buffered, out T item, out int consumed);
}
