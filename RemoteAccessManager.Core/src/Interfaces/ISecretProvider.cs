/*
 * Contract that resolves a secret reference to its value asynchronously.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface ISecretProvider
{
    Task<string> ResolveSecretAsync(string reference, CancellationToken cancellationToken);
}
