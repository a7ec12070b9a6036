using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.SystemManagement;

namespace RemoteAccessManager.Agent.SystemManagement;

/// <summary>Serves ram.system.v1: snapshot and action requests, each answered in turn; a bad request gets an Error.</summary>
internal sealed class SystemProtocolHandler(ISystemManagementProvider provider) : IRentaliaProtocolHandler
{
    public async Task OnStreamOpenedAsync(IRentaliaStream stream, string metadataJson, CancellationToken cancellationToken)
    {
        var system = new RentaliaSystemStream(stream);
        await foreach (var message in system.ReadMessagesAsync(cancellationToken))
        {
            byte[] answer;
            try
            {
                answer = message.MessageType switch
                {
                    SystemMessageType.SnapshotRequest => SystemProtocolCodec.EncodeSnapshotResponse(provider.GetSnapshot(SystemProtocolCodec.Decode<SystemSnapshotRequestPayload>(message))),
                    SystemMessageType.ActionRequest => SystemProtocolCodec.EncodeActionResponse(provider.Execute(SystemProtocolCodec.Decode<SystemActionRequestPayload>(message))),
                    _ => SystemProtocolCodec.EncodeError($"Unsupported system message type {message.MessageType}."),
                };
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidDataException)
            {
                answer = SystemProtocolCodec.EncodeError($"Malformed {message.MessageType}: {exception.Message}");
            }

            await stream.SendAsync(answer, cancellationToken);
        }
    }
}
