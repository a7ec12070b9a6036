/*
 * Reassembles dynamic-channel message bodies from a stream of CHANNEL_PDU frames. Feed appends
 * bytes and decodes from the buffer head: a PDU flagged both First and Last yields its body at
 * once, while fragments collect in a message buffer and are emitted on the Last one, after the
 * total is checked against the length the First header declared. Size mismatches throw
 * IOException; Reset drops all state.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Win32.SafeHandles;

namespace RemoteAccessManager.RdpNative.Transport;

public sealed record RentaliaDvcAdapterStatus
{
    public bool IsAvailable { get; init; }
    public RentaliaDvcChannelState State { get; init; } = RentaliaDvcChannelState.Unavailable;
    public string Message { get; init; } = string.Empty;
}

internal sealed class RentaliaDvcPduDecoder
{
    /// <summary>
    /// Each header is a 4-byte little-endian length followed by a 4-byte little-endian flags word.
    /// </summary>
    private const int ChannelPduHeaderLength = 8;
    private const uint ChannelFlagFirst = 0x00000001;
    private const uint ChannelFlagLast = 0x00000002;

    private readonly List<byte> _buffer = new();
    private readonly List<byte> _messageBuffer = new();
    private bool _hasStartedMessage;
    /// <summary>
    /// Total message length from the First fragment's header; null until one arrives.
    /// </summary>
    private int? _expectedMessageBytes;

    /// <summary>
    /// Appends transport bytes and returns complete dynamic-channel DATA bodies.
    /// One RENTALIA frame may be split across CHANNEL_PDU headers.
    /// </summary>
    public IReadOnlyList<byte[]> Feed(ReadOnlyMemory<byte> bytes)
    {
        if (!bytes.IsEmpty)
        {
            _buffer.AddRange(bytes.ToArray());
        }

        if (_buffer.Count == 0)
        {
            return Array.Empty<byte[]>();
        }

        var payloads = new List<byte[]>();
        // Repeats only while complete single-PDU frames decode; the fragment path always returns
        // false.
        while (TryDecodeSinglePdu(payloads))
        {
        }

        return payloads.Count == 0
            ? []
            : new ReadOnlyCollection<byte[]>(payloads);
    }

    public void Reset()
    {
        _buffer.Clear();
        ResetMessageAssembly();
    }

    private bool TryDecodeSinglePdu(List<byte[]> payloads)
    {
        if (_buffer.Count < ChannelPduHeaderLength)
        {
            return false;
        }

        var storage = CollectionsMarshal.AsSpan(_buffer);
        // A length above int.MaxValue throws OverflowException instead of going negative.
        var declaredLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(storage[..4]));
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(storage[4..8]);
        var isFirst = (flags & ChannelFlagFirst) != 0;
        var isLast = (flags & ChannelFlagLast) != 0;

        if (isFirst && isLast)
        {
            var frameLength = checked(ChannelPduHeaderLength + declaredLength);
            if (_buffer.Count < frameLength)
            {
                return false;
            }

            ResetMessageAssembly();
            payloads.Add(storage.Slice(ChannelPduHeaderLength, declaredLength).ToArray());
            _buffer.RemoveRange(0, frameLength);
            return true;
        }

        if (_buffer.Count == ChannelPduHeaderLength)
        {
            return false;
        }

        // For fragments, every byte after the header becomes this chunk and the buffer is emptied;
        // declaredLength does not bound the chunk.
        var body = storage[ChannelPduHeaderLength..].ToArray();
        _buffer.Clear();

        if (isFirst)
        {
            ResetMessageAssembly();
            _hasStartedMessage = true;
            _expectedMessageBytes = declaredLength;
        }
        else if (!_hasStartedMessage)
        {
            // A continuation with no First fragment is dropped, since the buffer was already
            // cleared.
            return false;
        }

        // Example: declared 10 with 6 already held, a 5-byte body exceeds the 4 remaining, so this
        // throws reporting 11 received.
        if (_expectedMessageBytes is { } declared && body.Length > declared - _messageBuffer.Count)
        {
            var received = (long)_messageBuffer.Count + body.Length;
            ResetMessageAssembly();
            throw new IOException(
                $"The RENTALIA Dynamic Virtual Channel received {received} byte(s), but the DVC header declared {declared} byte(s)."
            );
        }

        if (body.Length > 0)
        {
            _messageBuffer.AddRange(body);
        }

        if (!isLast)
        {
            return false;
        }

        if (!_hasStartedMessage)
        {
            ResetMessageAssembly();
            return false;
        }

        // Example: First declares 10 with a 6-byte body, Last adds 4; 10 equals 10, so the message
        // is emitted.
        if (_expectedMessageBytes is { } expected && _messageBuffer.Count != expected)
        {
            throw new IOException(
                $"The RENTALIA Dynamic Virtual Channel reassembled {_messageBuffer.Count} byte(s), but the DVC header declared {expected} byte(s)."
            );
        }

        payloads.Add(_messageBuffer.ToArray());
        ResetMessageAssembly();
        return false;
    }

    private void ResetMessageAssembly()
    {
        _messageBuffer.Clear();
        _hasStartedMessage = false;
        _expectedMessageBytes = null;
    }
}
