using System.Buffers.Binary;
using System.Text;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Framing;
using RemoteAccessManager.Protocol.Shell;

namespace RemoteAccessManager.Agent.Shell;

/// <summary>
/// Serves ram.shell.v1: Input goes to the shell, its output comes back as Output, then Exit with its code.
/// Closing the stream ends the shell.
/// </summary>
internal sealed class ShellProtocolHandler(IShellSessionFactory sessionFactory) : IRentaliaProtocolHandler
{
    public async Task OnStreamOpenedAsync(IRentaliaStream stream, string metadataJson, CancellationToken cancellationToken)
    {
        IShellSession session;
        try
        {
            session = sessionFactory.Start();
        }
        catch (Exception exception)
        {
            await stream.SendAsync(Encode(ShellMessageType.Error, Encoding.UTF8.GetBytes(exception.Message)), cancellationToken);
            return;
        }

        var relay = RelayOutputAsync(stream, session, cancellationToken);
        try
        {
            await foreach (var message in stream.ReadSubframesAsync(cancellationToken))
            {
                if (message.MessageType == (byte)ShellMessageType.Input)
                {
                    await session.WriteInputAsync(message.Payload, cancellationToken);
                }
            }
        }
        finally
        {
            await session.DisposeAsync();
            await relay;
        }
    }

    private static async Task RelayOutputAsync(IRentaliaStream stream, IShellSession session, CancellationToken cancellationToken)
    {
        await foreach (var output in session.ReadOutputAsync(cancellationToken))
        {
            await stream.SendAsync(Encode(ShellMessageType.Output, output), cancellationToken);
        }

        var exitCode = await session.WaitForExitAsync(cancellationToken);
        var payload = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(payload, exitCode);
        await stream.SendAsync(Encode(ShellMessageType.Exit, payload), cancellationToken);
        await stream.CloseAsync(cancellationToken);
    }

    private static byte[] Encode(ShellMessageType messageType, ReadOnlySpan<byte> payload)
        => BinarySubframeEncoder.Encode((byte)messageType, payload);
}
