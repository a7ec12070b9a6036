/*
 * Contract that launches a tunnel for a connection and returns a LaunchResult.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface ITunnelLauncher
{
    Task<LaunchResult> LaunchTunnelAsync(ConnectionDefinition connection, CancellationToken cancellationToken);
}
