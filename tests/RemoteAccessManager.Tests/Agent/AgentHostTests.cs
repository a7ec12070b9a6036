using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using RemoteAccessManager.Agent.Hosting;
using RemoteAccessManager.Agent.Shell;
using RemoteAccessManager.Protocol;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Control;
using RemoteAccessManager.Protocol.Framing;
using RemoteAccessManager.Protocol.Health;
using RemoteAccessManager.Protocol.Multiplexing;
using RemoteAccessManager.Protocol.Shell;
using RemoteAccessManager.Protocol.SystemManagement;
using RemoteAccessManager.RdpNative.Transport;

namespace RemoteAccessManager.Tests.Agent;

public sealed class AgentHostTests
{
    /// <summary>The agent's end of the in-memory transport, which the test can end.</summary>
    private sealed class EndableTransport(IRentaliaTransport inner) : IRentaliaTransport
    {
        private readonly CancellationTokenSource _ended = new();

        public void End() => _ended.Cancel();

        public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken) => inner.SendAsync(data, cancellationToken);

        public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _ended.Token);
            await using var chunks = inner.ReceiveAsync(linked.Token).GetAsyncEnumerator();
            while (true)
            {
                try
                {
                    if (!await chunks.MoveNextAsync()) yield break;
                }
                catch (OperationCanceledException) when (_ended.IsCancellationRequested)
                {
                    yield break;
                }

                yield return chunks.Current;
            }
        }
    }

    /// <summary>The real shell, whose disposal takes a moment longer, so that a host that does not wait for it is seen.</summary>
    private sealed class SlowToEndShells : IShellSessionFactory
    {
        public bool Disposed { get; private set; }

        public IShellSession Start() => new SlowToEnd(this, new ShellSessionFactory().Start());

        private sealed class SlowToEnd(SlowToEndShells owner, IShellSession shell) : IShellSession
        {
            public ValueTask WriteInputAsync(ReadOnlyMemory<byte> input, CancellationToken cancellationToken) => shell.WriteInputAsync(input, cancellationToken);

            public IAsyncEnumerable<byte[]> ReadOutputAsync(CancellationToken cancellationToken) => shell.ReadOutputAsync(cancellationToken);

            public Task<int> WaitForExitAsync(CancellationToken cancellationToken) => shell.WaitForExitAsync(cancellationToken);

            public async ValueTask DisposeAsync()
            {
                await Task.Delay(300);
                await shell.DisposeAsync();
                owner.Disposed = true;
            }
        }
    }

    private static readonly CancellationToken Timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;

    private static async Task<(RentaliaMultiplexer Client, RentaliaAgentHost Host, EndableTransport Transport)> ConnectAsync(IShellSessionFactory? shells = null)
    {
        var (left, right) = InMemoryDuplexRentaliaTransport.CreateLinkedPair();
        var transport = new EndableTransport(right);
        var host = new RentaliaAgentHost(transport, shells, null, null, null, TimeSpan.FromSeconds(10));
        var client = new RentaliaMultiplexer(left, RentaliaEndpointRole.Client);
        await Task.WhenAll(host.StartAsync(Timeout), client.StartAsync(Timeout));
        return (client, host, transport);
    }

    private static async Task<List<BinarySubframe>> ReadUntilAsync(IRentaliaStream stream, byte last)
    {
        var messages = new List<BinarySubframe>();
        await foreach (var message in stream.ReadSubframesAsync(Timeout))
        {
            messages.Add(message);
            if (message.MessageType == last) break;
        }

        return messages;
    }

    [Fact]
    public async Task HelloAckNamesThisMachineAndExactlyTheAgentsProtocols()
    {
        var (client, _, _) = await ConnectAsync();

        Assert.Equal(Environment.MachineName, client.HelloAck!.MachineName);
        Assert.EndsWith("\\" + Environment.UserName, client.HelloAck.WindowsUser);
        using var process = Process.GetCurrentProcess();
        Assert.Equal((process.SessionId, Environment.IsPrivilegedProcess), (client.HelloAck.SessionId, client.HelloAck.IsAdministrator));
        Assert.Equal([RentaliaConstants.HealthProtocol, RentaliaConstants.ShellProtocol, RentaliaConstants.SystemProtocol], client.HelloAck.SupportedProtocols);
    }

    [Fact]
    public async Task ShellRunsInputAndReportsItsExitCode()
    {
        var (client, _, _) = await ConnectAsync();
        var shell = await client.OpenStreamAsync(RentaliaConstants.ShellProtocol, null, Timeout);

        await shell.SendAsync(BinarySubframeEncoder.Encode((byte)ShellMessageType.Resize, new byte[8]), Timeout);
        await shell.SendAsync(BinarySubframeEncoder.Encode((byte)ShellMessageType.Input, "echo hello\n"u8), Timeout);
        await shell.SendAsync(BinarySubframeEncoder.Encode((byte)ShellMessageType.Input, "exit 3\n"u8), Timeout);
        var messages = await ReadUntilAsync(shell, (byte)ShellMessageType.Exit);

        var output = string.Concat(messages.Where(message => message.MessageType == (byte)ShellMessageType.Output).Select(message => Encoding.UTF8.GetString(message.Payload.Span)));
        Assert.Contains("hello", output);
        Assert.Equal(3, BinaryPrimitives.ReadInt32LittleEndian(messages[^1].Payload.Span));
    }

    [Fact]
    public async Task ShellDropsInputAfterItsExitAndStillReportsOutputAndExit()
    {
        var (client, _, _) = await ConnectAsync();
        var shell = await client.OpenStreamAsync(RentaliaConstants.ShellProtocol, null, Timeout);

        await shell.SendAsync(BinarySubframeEncoder.Encode((byte)ShellMessageType.Input, "echo before; sleep 2 & exit 7\n"u8), Timeout);
        await Task.Delay(500, Timeout);
        await shell.SendAsync(BinarySubframeEncoder.Encode((byte)ShellMessageType.Input, "echo after\n"u8), Timeout);
        var messages = await ReadUntilAsync(shell, (byte)ShellMessageType.Exit);

        Assert.Equal(("before\n", ShellMessageType.Exit), (Encoding.UTF8.GetString(messages[0].Payload.Span), (ShellMessageType)messages[^1].MessageType));
        Assert.Equal(7, BinaryPrimitives.ReadInt32LittleEndian(messages[^1].Payload.Span));
    }

    [Fact]
    public async Task DisposingTheHostWaitsUntilItsShellsHaveEnded()
    {
        var shells = new SlowToEndShells();
        var (client, host, _) = await ConnectAsync(shells);
        var shell = await client.OpenStreamAsync(RentaliaConstants.ShellProtocol, null, Timeout);
        await shell.SendAsync(BinarySubframeEncoder.Encode((byte)ShellMessageType.Input, "echo started; sleep 354\n"u8), Timeout);
        Assert.Equal((byte)ShellMessageType.Output, (await ReadUntilAsync(shell, (byte)ShellMessageType.Output)).Single().MessageType);

        await host.DisposeAsync().AsTask().WaitAsync(Timeout);

        Assert.True(shells.Disposed);
    }

    [Fact]
    public async Task HealthAnswersPingAndDiskMetrics()
    {
        var (client, _, _) = await ConnectAsync();
        var health = await client.OpenStreamAsync(RentaliaConstants.HealthProtocol, null, Timeout);

        await health.SendAsync(BinarySubframeEncoder.Encode((byte)HealthMessageType.Ping, [1, 2, 3]), Timeout);
        await health.SendAsync(BinarySubframeEncoder.EncodeJson((byte)HealthMessageType.MetricsRequest, new HealthMetricsRequestPayload { RequestId = "r1" }), Timeout);
        var messages = await ReadUntilAsync(health, (byte)HealthMessageType.MetricsResponse);

        Assert.Equal([1, 2, 3], messages.Single(message => message.MessageType == (byte)HealthMessageType.Pong).Payload.ToArray());
        var metrics = JsonSerializer.Deserialize<HealthMetricsResponsePayload>(messages[^1].Payload.Span)!;
        Assert.Equal("r1", metrics.RequestId);
        var fixedDrives = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady).Select(drive => drive.RootDirectory.FullName);
        Assert.Equal(fixedDrives, metrics.Disks.Select(disk => disk.Path));
        Assert.All(metrics.Disks, disk => Assert.True(disk.TotalBytes > 0 && disk.AvailableBytes <= disk.TotalBytes && disk.UsedPercent is >= 0 and <= 100));
    }

    [Fact]
    public async Task SystemListsProcessesAndListenersAndActsOnProcesses()
    {
        var (client, _, _) = await ConnectAsync();
        var system = new RentaliaSystemStream(await client.OpenStreamAsync(RentaliaConstants.SystemProtocol, null, Timeout));
        var messages = system.ReadMessagesAsync(Timeout).GetAsyncEnumerator();
        async Task<SystemMessage> NextAsync() => await messages.MoveNextAsync() ? messages.Current : throw new EndOfStreamException();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var child = Process.Start(OperatingSystem.IsWindows() ? "ping" : "sleep", OperatingSystem.IsWindows() ? "-n 60 localhost" : "60");
        try
        {
            await system.SendSnapshotRequestAsync(new SystemSnapshotRequestPayload { RequestId = "s1" }, Timeout);
            var snapshot = SystemProtocolCodec.Decode<SystemSnapshotResponsePayload>(await NextAsync());
            Assert.Equal("s1", snapshot.RequestId);
            Assert.Contains(snapshot.Processes, process => process.ProcessId == Environment.ProcessId);
            Assert.Contains(snapshot.NetworkEndpoints, endpoint => endpoint is { Protocol: "TCP", State: "Listen" } && endpoint.LocalPort == ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.Equal(OperatingSystem.IsWindows(), snapshot.Capabilities.CanControlServices);

            await system.SendActionRequestAsync(new SystemActionRequestPayload { Action = SystemActionKind.TerminateProcess, ProcessId = child.Id }, Timeout);
            Assert.True(SystemProtocolCodec.Decode<SystemActionResponsePayload>(await NextAsync()).Succeeded);
            Assert.True(child.WaitForExit(5_000));

            if (!OperatingSystem.IsWindows())
            {
                await system.SendActionRequestAsync(new SystemActionRequestPayload { Action = SystemActionKind.RestartService, ServiceName = "ssh" }, Timeout);
                var refused = SystemProtocolCodec.Decode<SystemActionResponsePayload>(await NextAsync());
                Assert.Equal((false, "Service control is not supported on this system."), (refused.Succeeded, refused.Message));
            }

            await system.Stream.SendAsync(BinarySubframeEncoder.Encode((byte)SystemMessageType.ActionRequest, "not json"u8), Timeout);
            var error = await NextAsync();
            Assert.Equal(SystemMessageType.Error, error.MessageType);
            Assert.StartsWith("Malformed ActionRequest", Encoding.UTF8.GetString(error.Payload.Span));
        }
        finally
        {
            listener.Stop();
            if (!child.HasExited) child.Kill();
        }
    }

    [Fact]
    public async Task UnknownProtocolsAreRefusedAndTheHostEndsWithItsTransport()
    {
        var (client, host, transport) = await ConnectAsync();
        var refused = await Assert.ThrowsAsync<RentaliaProtocolException>(() => client.OpenStreamAsync(RentaliaConstants.FilesProtocol, null, Timeout));
        Assert.Equal(RentaliaErrorCode.UnsupportedProtocol, refused.ErrorCode);

        transport.End();
        Assert.Null(await host.Multiplexer.Completion.WaitAsync(Timeout));
        await host.DisposeAsync();

        await using var dvc = new RentaliaDvcTransport();
        Assert.Equal(OperatingSystem.IsWindows(), dvc.Status.IsAvailable);
    }
}
