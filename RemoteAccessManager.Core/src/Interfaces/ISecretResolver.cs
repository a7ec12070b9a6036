/*
 * Secret resolver that can check whether it handles a reference before resolving it.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface ISecretResolver
{
    bool CanResolve(string reference);

    Task<string> ResolveSecretAsync(string reference, CancellationToken cancellationToken);
}
