using System.Text;
using System.Text.Json;
using RemoteAccessManager.Agent.Hosting;
using RemoteAccessManager.Protocol;
using RemoteAccessManager.Protocol.Control;
using RemoteAccessManager.Protocol.Framing;
using RemoteAccessManager.Protocol.Health;
using RemoteAccessManager.Protocol.Multiplexing;
using RemoteAccessManager.Protocol.Shell;
using RemoteAccessManager.Protocol.SystemManagement;

namespace RemoteAccessManager.Examples;

public static class ProtocolExample
{
    public static async Task RunAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var token = timeout.Token;
        var (clientTransport, agentTransport) = InMemoryDuplexRentaliaTransport.CreateLinkedPair();
        await using var agent = new RentaliaAgentHost(agentTransport, null, null, null, null, RentaliaConstants.HandshakeTimeout);
        await using var client = new RentaliaMultiplexer(clientTransport, RentaliaEndpointRole.Client);
        await Task.WhenAll(agent.StartAsync(token), client.StartAsync(token));
        Console.WriteLine($"HelloAck: machine {client.HelloAck!.MachineName}, user {client.HelloAck.WindowsUser}, protocols {string.Join(", ", client.HelloAck.SupportedProtocols)}");

        var health = await client.OpenStreamAsync(RentaliaConstants.HealthProtocol, null, token);
        await health.SendAsync(BinarySubframeEncoder.EncodeJson((byte)HealthMessageType.MetricsRequest, new HealthMetricsRequestPayload()), token);
        var metrics = JsonSerializer.Deserialize<HealthMetricsResponsePayload>((await ReadAsync(health, (byte)HealthMessageType.MetricsResponse, token))[^1].Payload.Span)!;
        foreach (var disk in metrics.Disks)
        {
            Console.WriteLine($"Disk {disk.Path}: {disk.AvailableBytes / 1_048_576} MiB free of {disk.TotalBytes / 1_048_576} MiB ({disk.UsedPercent:0.0} % used)");
        }

        var system = new RentaliaSystemStream(await client.OpenStreamAsync(RentaliaConstants.SystemProtocol, null, token));
        await system.SendSnapshotRequestAsync(new SystemSnapshotRequestPayload(), token);
        await foreach (var message in system.ReadMessagesAsync(token))
        {
            var snapshot = SystemProtocolCodec.Decode<SystemSnapshotResponsePayload>(message);
            Console.WriteLine($"System snapshot: {snapshot.Processes.Count} processes, {snapshot.NetworkEndpoints.Count} network endpoints, {snapshot.Services.Count} services; warnings: {string.Join(" ", snapshot.Warnings)}");
            break;
        }

        var shell = await client.OpenStreamAsync(RentaliaConstants.ShellProtocol, null, token);
        await shell.SendAsync(BinarySubframeEncoder.Encode((byte)ShellMessageType.Input, "echo hello from the agent shell\nexit\n"u8), token);
        var output = (await ReadAsync(shell, (byte)ShellMessageType.Exit, token)).Where(message => message.MessageType == (byte)ShellMessageType.Output);
        Console.Write("Shell output: " + string.Concat(output.Select(message => Encoding.UTF8.GetString(message.Payload.Span))));
    }

    private static async Task<List<BinarySubframe>> ReadAsync(RemoteAccessManager.Protocol.Abstractions.IRentaliaStream stream, byte last, CancellationToken token)
    {
        var messages = new List<BinarySubframe>();
        await foreach (var message in stream.ReadSubframesAsync(token))
        {
            messages.Add(message);
            if (message.MessageType == last) break;
        }

        return messages;
    }
}
