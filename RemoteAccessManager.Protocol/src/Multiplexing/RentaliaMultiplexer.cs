using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Control;
using RemoteAccessManager.Protocol.Framing;

namespace RemoteAccessManager.Protocol.Multiplexing;

/// <summary>
/// Multiplexes RENTALIA streams over one transport, as the client that opens streams or as the agent that serves them.
/// </summary>
public sealed class RentaliaMultiplexer : IRentaliaMultiplexer, IAsyncDisposable
{
    private readonly IRentaliaTransport _transport;
    private readonly RentaliaEndpointRole _role;
    private readonly RentaliaHelloAckPayload _helloAckTemplate;
    private readonly TimeSpan _handshakeTimeout;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ConcurrentDictionary<string, IRentaliaProtocolHandler> _handlers = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<uint, RentaliaStream> _streams = new();
    private readonly ConcurrentDictionary<uint, TaskCompletionSource> _pendingOpens = new();
    private readonly ConcurrentDictionary<Task, byte> _handlerTasks = new();
    private readonly TaskCompletionSource _handshake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<Exception?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _readLoop = Task.CompletedTask;
    private int _nextStreamId;

    /// <param name="transport">The transport both endpoints share.</param>
    /// <param name="role">The client sends Hello and opens streams; the agent answers and serves registered protocols.</param>
    /// <param name="hello">The client's Hello; a new one with a fresh session token when null.</param>
    /// <param name="helloAck">The agent's HelloAck; the multiplexer fills in the token echo and the registered protocols.</param>
    /// <param name="handshakeTimeout">How long <see cref="StartAsync"/> waits for the peer; <see cref="RentaliaConstants.HandshakeTimeout"/> when null.</param>
    public RentaliaMultiplexer(
        IRentaliaTransport transport,
        RentaliaEndpointRole role,
        RentaliaHelloPayload? hello = null,
        RentaliaHelloAckPayload? helloAck = null,
        TimeSpan? handshakeTimeout = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _role = role;
        Hello = role == RentaliaEndpointRole.Client ? hello ?? new RentaliaHelloPayload() : null;
        _helloAckTemplate = helloAck ?? new RentaliaHelloAckPayload();
        _handshakeTimeout = handshakeTimeout ?? RentaliaConstants.HandshakeTimeout;
    }

    /// <summary>The client's Hello: the client's own, or the one the agent received.</summary>
    public RentaliaHelloPayload? Hello { get; private set; }

    /// <summary>The agent's HelloAck: the one the agent sent, or the one the client received.</summary>
    public RentaliaHelloAckPayload? HelloAck { get; private set; }

    /// <summary>Completes when the session ends: null on a clean end, else the fault.</summary>
    public Task<Exception?> Completion => _completion.Task;

    public void RegisterProtocolHandler(string protocol, IRentaliaProtocolHandler handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(protocol);
        _handlers[protocol] = handler ?? throw new ArgumentNullException(nameof(handler));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _readLoop = Task.Run(ReadLoopAsync, CancellationToken.None);
        if (_role == RentaliaEndpointRole.Client)
        {
            await SendControlAsync(RentaliaMessageType.Hello, 0, Hello!, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            await _handshake.Task.WaitAsync(_handshakeTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            var fault = new RentaliaProtocolException(
                RentaliaErrorCode.HandshakeFailed,
                $"The RENTALIA handshake did not complete within {_handshakeTimeout.TotalSeconds:0.###} s.");
            End(fault);
            throw fault;
        }
    }

    public async Task<IRentaliaStream> OpenStreamAsync(string protocol, object? metadata, CancellationToken cancellationToken)
    {
        await _handshake.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        var streamId = (uint)Interlocked.Increment(ref _nextStreamId);
        var stream = new RentaliaStream(this, streamId, protocol, RentaliaConstants.MaxPendingBytesPerStream);
        var opened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _streams[streamId] = stream;
        _pendingOpens[streamId] = opened;
        try
        {
            if (_completion.Task.IsCompleted)
            {
                throw Ended(_completion.Task.Result);
            }

            var open = new RentaliaOpenStreamPayload
            {
                StreamId = streamId,
                Protocol = protocol,
                MetadataJson = JsonSerializer.Serialize(metadata),
            };
            await SendControlAsync(RentaliaMessageType.OpenStream, streamId, open, cancellationToken).ConfigureAwait(false);
            await opened.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            return stream;
        }
        catch
        {
            // Tells the agent, when it holds the stream, that the caller has given it up.
            await stream.CloseAsync(_lifetime.Token).ConfigureAwait(false);
            throw;
        }
        finally
        {
            _pendingOpens.TryRemove(streamId, out _);
        }
    }

    public async ValueTask DisposeAsync()
    {
        End(null);
        await _readLoop.ConfigureAwait(false);
        await Task.WhenAll(_handlerTasks.Keys).ConfigureAwait(false);
    }

    internal async ValueTask SendStreamDataAsync(uint streamId, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        for (var offset = 0; offset < data.Length; offset += RentaliaConstants.MaxFramePayload)
        {
            var chunk = data.Slice(offset, Math.Min(RentaliaConstants.MaxFramePayload, data.Length - offset));
            await SendFrameAsync(RentaliaMessageType.Data, streamId, chunk, cancellationToken).ConfigureAwait(false);
        }
    }

    internal async ValueTask CloseStreamAsync(uint streamId, CancellationToken cancellationToken)
    {
        if (_streams.TryRemove(streamId, out _) && !_completion.Task.IsCompleted)
        {
            await SendFrameAsync(RentaliaMessageType.CloseStream, streamId, ReadOnlyMemory<byte>.Empty, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ReadLoopAsync()
    {
        var reader = new RentaliaFrameReader();
        try
        {
            await foreach (var chunk in _transport.ReceiveAsync(_lifetime.Token).ConfigureAwait(false))
            {
                foreach (var frame in reader.Feed(chunk))
                {
                    await DispatchAsync(frame).ConfigureAwait(false);
                }
            }

            End(null);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            End(null);
        }
        catch (Exception exception)
        {
            if (exception is RentaliaProtocolException protocolException)
            {
                await TrySendErrorAsync(protocolException).ConfigureAwait(false);
            }

            End(exception);
        }
    }

    private async Task DispatchAsync(RentaliaFrame frame)
    {
        var token = _lifetime.Token;
        switch (frame.MessageType)
        {
            case RentaliaMessageType.Hello when _role == RentaliaEndpointRole.Agent:
                Hello = Read<RentaliaHelloPayload>(frame);
                HelloAck = _helloAckTemplate with
                {
                    SessionTokenEcho = Hello.SessionToken,
                    SupportedProtocols = _handlers.Keys.Order(StringComparer.Ordinal).ToArray(),
                };
                await SendControlAsync(RentaliaMessageType.HelloAck, 0, HelloAck, token).ConfigureAwait(false);
                _handshake.TrySetResult();
                break;

            case RentaliaMessageType.HelloAck when _role == RentaliaEndpointRole.Client:
                var helloAck = Read<RentaliaHelloAckPayload>(frame);
                if (!string.Equals(helloAck.SessionTokenEcho, Hello!.SessionToken, StringComparison.Ordinal))
                {
                    throw new RentaliaProtocolException(RentaliaErrorCode.HandshakeFailed, "The agent did not echo this session's token.");
                }

                HelloAck = helloAck;
                _handshake.TrySetResult();
                break;

            case RentaliaMessageType.Ping:
                var ping = Read<RentaliaPingPayload>(frame);
                await SendControlAsync(RentaliaMessageType.Pong, 0, new RentaliaPongPayload { Nonce = ping.Nonce, SentAtUtc = ping.SentAtUtc }, token).ConfigureAwait(false);
                break;

            case RentaliaMessageType.OpenStream when _role == RentaliaEndpointRole.Agent:
                await OpenRemoteStreamAsync(Read<RentaliaOpenStreamPayload>(frame), token).ConfigureAwait(false);
                break;

            case RentaliaMessageType.OpenStreamAck:
                if (_pendingOpens.TryGetValue(frame.StreamId, out var opened))
                {
                    opened.TrySetResult();
                }

                break;

            case RentaliaMessageType.OpenStreamReject:
                var reject = Read<RentaliaOpenStreamRejectPayload>(frame);
                _streams.TryRemove(frame.StreamId, out _);
                if (_pendingOpens.TryGetValue(frame.StreamId, out var refused))
                {
                    refused.TrySetException(new RentaliaProtocolException(reject.ErrorCode, reject.Message));
                }

                break;

            case RentaliaMessageType.Data when _streams.TryGetValue(frame.StreamId, out var stream):
                try
                {
                    await stream.QueueRemotePayloadAsync(frame.Payload, token).ConfigureAwait(false);
                }
                catch (ChannelClosedException)
                {
                }
                catch (RentaliaProtocolException exception)
                {
                    _streams.TryRemove(frame.StreamId, out _);
                    stream.CompleteFaulted(exception);
                    await SendFrameAsync(RentaliaMessageType.ResetStream, frame.StreamId, ReadOnlyMemory<byte>.Empty, token).ConfigureAwait(false);
                }

                break;

            case RentaliaMessageType.CloseStream when _streams.TryRemove(frame.StreamId, out var closed):
                closed.CompleteRemote();
                break;

            case RentaliaMessageType.ResetStream when _streams.TryRemove(frame.StreamId, out var reset):
                reset.CompleteFaulted(new RentaliaProtocolException(RentaliaErrorCode.StreamClosed, $"RENTALIA stream {frame.StreamId} was reset by the peer."));
                break;

            case RentaliaMessageType.Error:
                var error = Read<RentaliaErrorPayload>(frame);
                End(new RentaliaProtocolException(error.ErrorCode, $"The peer ended the session: {error.Message}"));
                break;
        }
    }

    private async Task OpenRemoteStreamAsync(RentaliaOpenStreamPayload open, CancellationToken cancellationToken)
    {
        if (!_handlers.TryGetValue(open.Protocol, out var handler) || _streams.Count >= RentaliaConstants.MaxOpenStreams)
        {
            var reject = handler is null
                ? new RentaliaOpenStreamRejectPayload { StreamId = open.StreamId, ErrorCode = RentaliaErrorCode.UnsupportedProtocol, Message = $"Protocol '{open.Protocol}' is not supported." }
                : new RentaliaOpenStreamRejectPayload { StreamId = open.StreamId, ErrorCode = RentaliaErrorCode.AgentError, Message = $"At most {RentaliaConstants.MaxOpenStreams} streams may be open." };
            await SendControlAsync(RentaliaMessageType.OpenStreamReject, open.StreamId, reject, cancellationToken).ConfigureAwait(false);
            return;
        }

        var stream = new RentaliaStream(this, open.StreamId, open.Protocol, RentaliaConstants.MaxPendingBytesPerStream);
        _streams[open.StreamId] = stream;
        await SendControlAsync(RentaliaMessageType.OpenStreamAck, open.StreamId, new RentaliaOpenStreamAckPayload { StreamId = open.StreamId }, cancellationToken).ConfigureAwait(false);
        var handlerTask = Task.Run(() => RunHandlerAsync(handler, stream, open.MetadataJson), CancellationToken.None);
        _handlerTasks[handlerTask] = 0;
        _ = handlerTask.ContinueWith(ended => _handlerTasks.TryRemove(ended, out _), TaskScheduler.Default);
    }

    private async Task RunHandlerAsync(IRentaliaProtocolHandler handler, RentaliaStream stream, string metadataJson)
    {
        try
        {
            await handler.OnStreamOpenedAsync(stream, metadataJson, _lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A handler reports its own errors inside the stream; the stream ends with it either way.
        }

        try
        {
            await stream.CloseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The session ended first.
        }
    }

    private static T Read<T>(RentaliaFrame frame)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(frame.Payload.Span)
                   ?? throw new RentaliaProtocolException(RentaliaErrorCode.InvalidFrame, $"The {frame.MessageType} payload is empty.");
        }
        catch (JsonException exception)
        {
            throw new RentaliaProtocolException(RentaliaErrorCode.InvalidFrame, $"The {frame.MessageType} payload is not valid JSON: {exception.Message}");
        }
    }

    private ValueTask SendControlAsync<T>(RentaliaMessageType messageType, uint streamId, T payload, CancellationToken cancellationToken)
        => SendFrameAsync(messageType, streamId, JsonSerializer.SerializeToUtf8Bytes(payload), cancellationToken);

    private async ValueTask SendFrameAsync(RentaliaMessageType messageType, uint streamId, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        var frame = RentaliaFrame.Encode(messageType, streamId, payload.Span);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _transport.SendAsync(frame, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task TrySendErrorAsync(RentaliaProtocolException exception)
    {
        try
        {
            var error = new RentaliaErrorPayload { ErrorCode = exception.ErrorCode, Message = exception.Message };
            await SendControlAsync(RentaliaMessageType.Error, 0, error, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The transport is gone; the local fault still ends the session.
        }
    }

    private void End(Exception? fault)
    {
        if (!_completion.TrySetResult(fault))
        {
            return;
        }

        _lifetime.Cancel();
        _handshake.TrySetException(fault ?? new RentaliaProtocolException(RentaliaErrorCode.HandshakeFailed, "The RENTALIA session ended before the handshake completed."));
        _ = _handshake.Task.Exception;
        foreach (var stream in _streams.Values)
        {
            if (fault is null)
            {
                stream.CompleteRemote();
            }
            else
            {
                stream.CompleteFaulted(fault);
            }
        }

        _streams.Clear();
        foreach (var pending in _pendingOpens.Values)
        {
            pending.TrySetException(Ended(fault));
        }
    }

    private static Exception Ended(Exception? fault)
        => fault ?? new RentaliaProtocolException(RentaliaErrorCode.StreamClosed, "The RENTALIA session ended.");
}
