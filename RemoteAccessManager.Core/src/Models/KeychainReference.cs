/*
 * Locates a keychain entry; service and account must be set together.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class KeychainReference
{
    public required string Service { get; init; }
    public required string Account { get; init; }
}
