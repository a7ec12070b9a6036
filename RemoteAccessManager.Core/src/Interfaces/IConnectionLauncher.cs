/*
 * Contract that launches a connection definition asynchronously and reports the outcome as a
 * LaunchResult.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionLauncher
{
    Task<LaunchResult> LaunchAsync(ConnectionDefinition connection, CancellationToken cancellationToken);
}
