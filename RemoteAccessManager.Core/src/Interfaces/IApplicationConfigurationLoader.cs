/*
 * Contract for loading application configuration from a working directory, producing a
 * ConfigurationLoadResult.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IApplicationConfigurationLoader
{
    Task<ConfigurationLoadResult> LoadAsync(string workingDirectory, CancellationToken cancellationToken);
}
