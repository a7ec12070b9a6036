/*
 * Contract for looking up a connection provider by id, returning null when none matches.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionProviderSource
{
    IConnectionProvider? Find(string providerId);
}
