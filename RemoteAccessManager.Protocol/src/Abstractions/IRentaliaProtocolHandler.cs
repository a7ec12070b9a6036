/*
 * Contract for code that receives a newly opened stream and its metadata string.
 */
namespace RemoteAccessManager.Protocol.Abstractions;

public interface IRentaliaProtocolHandler
{
    Task OnStreamOpenedAsync(IRentaliaStream stream, string metadataJson, CancellationToken cancellationToken);
}
