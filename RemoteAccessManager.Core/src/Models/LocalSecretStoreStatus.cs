/*
 * A named local secret store's availability and explanatory message, all required.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class LocalSecretStoreStatus
{
    public required string Name { get; init; }
    public required bool IsAvailable { get; init; }
    public required string Message { get; init; }
}
