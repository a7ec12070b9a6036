/*
 * Contract that maps a working directory to the directory holding configuration.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface IConfigurationPathResolver
{
    string ResolveConfigurationDirectory(string workingDirectory);
}
