/*
 * Contract for a local secret store. It reports status, says whether it manages a reference,
 * builds a connection's password reference, and upserts or deletes secrets.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface ILocalSecretStore
{
    LocalSecretStoreStatus GetStatus();

    bool CanManage(string reference);

    string BuildConnectionPasswordReference(ConnectionDefinition connection);

    Task<string> UpsertSecretAsync(string reference, string secret, string? label, CancellationToken cancellationToken);

    Task DeleteSecretAsync(string reference, CancellationToken cancellationToken);
}
