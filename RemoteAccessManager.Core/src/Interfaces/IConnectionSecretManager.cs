/*
 * Contract that exposes the local secret store status and prepares a connection for saving. It
 * takes the chosen password selection and any previous password reference.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionSecretManager
{
    LocalSecretStoreStatus GetLocalSecretStoreStatus();

    Task<ConnectionDefinition> PrepareForPersistenceAsync(
        ConnectionDefinition connection,
        ConnectionPasswordSelection passwordSelection,
        string? previousPasswordReference,
        CancellationToken cancellationToken);
}
