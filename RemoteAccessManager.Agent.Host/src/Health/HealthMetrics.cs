using System.Text.Json;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Framing;
using RemoteAccessManager.Protocol.Health;

namespace RemoteAccessManager.Agent.Health;

public interface IHealthMetricsProvider
{
    List<HealthDiskMetricsPayload> GetDiskMetrics();
}

/// <summary>Measures the ready fixed drives of this machine.</summary>
public sealed class HealthMetricsProvider : IHealthMetricsProvider
{
    public List<HealthDiskMetricsPayload> GetDiskMetrics() => DriveInfo.GetDrives()
        .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
        .Select(drive => new HealthDiskMetricsPayload
        {
            Name = drive.Name,
            Path = drive.RootDirectory.FullName,
            TotalBytes = drive.TotalSize,
            AvailableBytes = drive.AvailableFreeSpace,
            UsedPercent = drive.TotalSize > 0 ? 100d * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize : null,
        })
        .ToList();
}

/// <summary>Serves ram.health.v1: Ping comes back as Pong, MetricsRequest is answered with the disk metrics.</summary>
internal sealed class HealthProtocolHandler(IHealthMetricsProvider provider) : IRentaliaProtocolHandler
{
    public async Task OnStreamOpenedAsync(IRentaliaStream stream, string metadataJson, CancellationToken cancellationToken)
    {
        await foreach (var message in stream.ReadSubframesAsync(cancellationToken))
        {
            switch ((HealthMessageType)message.MessageType)
            {
                case HealthMessageType.Ping:
                    await stream.SendAsync(BinarySubframeEncoder.Encode((byte)HealthMessageType.Pong, message.Payload.Span), cancellationToken);
                    break;
                case HealthMessageType.MetricsRequest:
                    var request = JsonSerializer.Deserialize<HealthMetricsRequestPayload>(message.Payload.Span)!;
                    var response = new HealthMetricsResponsePayload { RequestId = request.RequestId, Disks = provider.GetDiskMetrics() };
                    await stream.SendAsync(BinarySubframeEncoder.EncodeJson((byte)HealthMessageType.MetricsResponse, response), cancellationToken);
                    break;
            }
        }
    }
}
