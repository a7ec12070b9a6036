/*
 * Contract that asynchronously captures an IConnectionCommandSession for later command execution.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionCommandSessionService
{
    Task<IConnectionCommandSession> CaptureAsync(CancellationToken cancellationToken);
}
