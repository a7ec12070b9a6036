using System.Runtime.CompilerServices;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Framing;

namespace RemoteAccessManager.Protocol.SystemManagement;

public sealed class RentaliaSystemStream(IRentaliaStream stream)
{
    public IRentaliaStream Stream { get; } = stream;

    public ValueTask SendSnapshotRequestAsync(SystemSnapshotRequestPayload payload, CancellationToken cancellationToken)
        => Stream.SendAsync(SystemProtocolCodec.EncodeSnapshotRequest(payload), cancellationToken);

    public ValueTask SendActionRequestAsync(SystemActionRequestPayload payload, CancellationToken cancellationToken)
        => Stream.SendAsync(SystemProtocolCodec.EncodeActionRequest(payload), cancellationToken);

    public async IAsyncEnumerable<SystemMessage> ReadMessagesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var decoder = new BinarySubframeDecoder();
        await foreach (var chunk in Stream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var message in decoder.Feed(chunk))
            {
                yield return new SystemMessage((SystemMessageType)message.MessageType, message.Payload);
            }
        }
    }
}

public sealed record SystemMessage(SystemMessageType MessageType, ReadOnlyMemory<byte> Payload);
