using RemoteAccessManager.Protocol;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Control;
using RemoteAccessManager.Protocol.Framing;
using RemoteAccessManager.Protocol.Multiplexing;

namespace RemoteAccessManager.Tests.Protocol;

public sealed class MultiplexerTests
{
    private sealed class EchoHandler : IRentaliaProtocolHandler
    {
        public TaskCompletionSource<string> Metadata { get; } = new();

        public TaskCompletionSource Ended { get; } = new();

        public async Task OnStreamOpenedAsync(IRentaliaStream stream, string metadataJson, CancellationToken cancellationToken)
        {
            Metadata.TrySetResult(metadataJson);
            await foreach (var chunk in stream.ReadAllAsync(cancellationToken)) await stream.SendAsync(chunk, cancellationToken);
            Ended.TrySetResult();
        }
    }

    private sealed class HandlerOf(Func<IRentaliaStream, CancellationToken, Task> run) : IRentaliaProtocolHandler
    {
        public Task OnStreamOpenedAsync(IRentaliaStream stream, string metadataJson, CancellationToken cancellationToken) => run(stream, cancellationToken);
    }

    private static async Task<(RentaliaMultiplexer Client, RentaliaMultiplexer Agent, EchoHandler Echo)> ConnectAsync()
    {
        var (left, right) = InMemoryDuplexRentaliaTransport.CreateLinkedPair();
        var client = new RentaliaMultiplexer(left, RentaliaEndpointRole.Client);
        var agent = new RentaliaMultiplexer(right, RentaliaEndpointRole.Agent, helloAck: new RentaliaHelloAckPayload { MachineName = "test-host" });
        var echo = new EchoHandler();
        agent.RegisterProtocolHandler("ram.echo.v1", echo);
        agent.RegisterProtocolHandler("ram.close.v1", new HandlerOf((stream, ct) => stream.CloseAsync(ct).AsTask()));
        agent.RegisterProtocolHandler("ram.idle.v1", new HandlerOf((_, ct) => Task.Delay(Timeout.Infinite, ct)));
        await Task.WhenAll(agent.StartAsync(default), client.StartAsync(default));
        return (client, agent, echo);
    }

    private static async Task<byte[]> ReadAsync(IRentaliaStream stream, int length)
    {
        var received = new List<byte>();
        await foreach (var chunk in stream.ReadAllAsync(default))
        {
            received.AddRange(chunk.ToArray());
            if (received.Count >= length) break;
        }

        return received.ToArray();
    }

    [Fact]
    public async Task HandshakeExchangesHelloAndHelloAck()
    {
        var (client, agent, _) = await ConnectAsync();

        Assert.Equal(client.Hello!.SessionToken, client.HelloAck!.SessionTokenEcho);
        Assert.Equal(client.Hello.SessionToken, agent.Hello!.SessionToken);
        Assert.Equal("test-host", client.HelloAck.MachineName);
        Assert.Equal(["ram.close.v1", "ram.echo.v1", "ram.idle.v1"], client.HelloAck.SupportedProtocols);

        await client.DisposeAsync();
        Assert.Null(await client.Completion);
    }

    [Theory]
    [InlineData("echo", RentaliaErrorCode.HandshakeFailed)]
    [InlineData("magic", RentaliaErrorCode.InvalidMagic)]
    [InlineData("version", RentaliaErrorCode.UnsupportedVersion)]
    [InlineData("silent", RentaliaErrorCode.HandshakeFailed)]
    public async Task ClientFaultsOnABrokenHandshake(string peerSends, RentaliaErrorCode expected)
    {
        var (left, right) = InMemoryDuplexRentaliaTransport.CreateLinkedPair();
        var client = new RentaliaMultiplexer(left, RentaliaEndpointRole.Client, handshakeTimeout: TimeSpan.FromMilliseconds(peerSends == "silent" ? 500 : 30_000));
        var agent = new RawPeer(right);
        var start = client.StartAsync(default);
        await agent.ReadAsync<RentaliaHelloPayload>(RentaliaMessageType.Hello);

        var frame = RentaliaFrame.Encode(RentaliaMessageType.Ping, 0, "{}"u8);
        switch (peerSends)
        {
            case "echo":
                await agent.SendAsync(RentaliaMessageType.HelloAck, new RentaliaHelloAckPayload { SessionTokenEcho = "another" });
                break;
            case "magic":
                frame[0] ^= 0xFF;
                await agent.SendAsync(frame);
                break;
            case "version":
                frame[4] = 2;
                await agent.SendAsync(frame);
                break;
        }

        var error = await Assert.ThrowsAsync<RentaliaProtocolException>(() => start);
        Assert.Equal(expected, error.ErrorCode);
        Assert.Equal(expected, Assert.IsType<RentaliaProtocolException>(await client.Completion).ErrorCode);
        if (peerSends != "silent")
        {
            Assert.Equal(expected, (await agent.ReadAsync<RentaliaErrorPayload>(RentaliaMessageType.Error)).ErrorCode);
        }
    }

    [Fact]
    public async Task AgentAnswersPingAndFaultsOnThePeersError()
    {
        var (left, right) = InMemoryDuplexRentaliaTransport.CreateLinkedPair();
        var agent = new RentaliaMultiplexer(right, RentaliaEndpointRole.Agent);
        var client = new RawPeer(left);
        var start = agent.StartAsync(default);
        await client.SendAsync(RentaliaMessageType.Hello, new RentaliaHelloPayload { SessionToken = "token" });
        Assert.Equal("token", (await client.ReadAsync<RentaliaHelloAckPayload>(RentaliaMessageType.HelloAck)).SessionTokenEcho);
        await start;

        await client.SendAsync(RentaliaMessageType.Ping, new RentaliaPingPayload { Nonce = "n1" });
        Assert.Equal("n1", (await client.ReadAsync<RentaliaPongPayload>(RentaliaMessageType.Pong)).Nonce);

        await client.SendAsync(RentaliaMessageType.Error, new RentaliaErrorPayload { ErrorCode = RentaliaErrorCode.AgentError, Message = "bye" });
        Assert.Equal(RentaliaErrorCode.AgentError, Assert.IsType<RentaliaProtocolException>(await agent.Completion).ErrorCode);
    }

    [Fact]
    public async Task OpeningAStreamOnAnEndedSessionThrowsAtOnce()
    {
        var (left, right) = InMemoryDuplexRentaliaTransport.CreateLinkedPair();
        var faulted = new RentaliaMultiplexer(left, RentaliaEndpointRole.Client);
        var agent = new RawPeer(right);
        var start = faulted.StartAsync(default);
        var hello = await agent.ReadAsync<RentaliaHelloPayload>(RentaliaMessageType.Hello);
        await agent.SendAsync(RentaliaMessageType.HelloAck, new RentaliaHelloAckPayload { SessionTokenEcho = hello.SessionToken });
        await start.WaitAsync(TimeSpan.FromSeconds(5));
        await agent.SendAsync(RentaliaMessageType.Error, new RentaliaErrorPayload { ErrorCode = RentaliaErrorCode.AgentError, Message = "bye" });
        await faulted.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        var fault = await Assert.ThrowsAsync<RentaliaProtocolException>(() => faulted.OpenStreamAsync("ram.echo.v1", null, default).WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(RentaliaErrorCode.AgentError, fault.ErrorCode);

        var (client, _, _) = await ConnectAsync().WaitAsync(TimeSpan.FromSeconds(5));
        await client.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        var ended = await Assert.ThrowsAsync<RentaliaProtocolException>(() => client.OpenStreamAsync("ram.echo.v1", null, default).WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal((RentaliaErrorCode.StreamClosed, "The RENTALIA session ended."), (ended.ErrorCode, ended.Message));
    }

    [Fact]
    public async Task StreamsCarryMetadataAndBytesBothWaysUntilClosed()
    {
        var (client, _, echo) = await ConnectAsync();
        var stream = await client.OpenStreamAsync("ram.echo.v1", new { path = "/tmp" }, default);
        Assert.Equal("""{"path":"/tmp"}""", await echo.Metadata.Task);

        var message = Enumerable.Range(0, RentaliaConstants.MaxFramePayload * 2 + 7).Select(index => (byte)index).ToArray();
        await stream.SendAsync(message, default);
        Assert.Equal(message, await ReadAsync(stream, message.Length));

        await stream.CloseAsync(default);
        await echo.Ended.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Assert.ThrowsAsync<RentaliaProtocolException>(() => stream.SendAsync(message, default).AsTask());

        var closedByAgent = await client.OpenStreamAsync("ram.close.v1", null, default);
        Assert.Empty(await ReadAsync(closedByAgent, 1));
    }

    [Fact]
    public async Task AgentRefusesUnknownProtocolsTooManyStreamsAndOverfullBuffers()
    {
        var (client, _, _) = await ConnectAsync();

        var unsupported = await Assert.ThrowsAsync<RentaliaProtocolException>(() => client.OpenStreamAsync("ram.unknown.v1", null, default));
        Assert.Equal(RentaliaErrorCode.UnsupportedProtocol, unsupported.ErrorCode);

        var streams = new List<IRentaliaStream>();
        for (var index = 0; index < RentaliaConstants.MaxOpenStreams; index++) streams.Add(await client.OpenStreamAsync("ram.idle.v1", null, default));
        var tooMany = await Assert.ThrowsAsync<RentaliaProtocolException>(() => client.OpenStreamAsync("ram.idle.v1", null, default));
        Assert.Equal(RentaliaErrorCode.AgentError, tooMany.ErrorCode);

        await streams[0].SendAsync(new byte[RentaliaConstants.MaxPendingBytesPerStream + 1], default);
        var reset = await Assert.ThrowsAsync<RentaliaProtocolException>(() => ReadAsync(streams[0], 1));
        Assert.Equal(RentaliaErrorCode.StreamClosed, reset.ErrorCode);
        await client.OpenStreamAsync("ram.echo.v1", null, default);
    }
}
