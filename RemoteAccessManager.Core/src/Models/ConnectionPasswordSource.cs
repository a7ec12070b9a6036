/*
 * Source of a connection's password; None is the zero default value.
 */
namespace RemoteAccessManager.Core.Models;

public enum ConnectionPasswordSource
{
    None,
    VaultReference,
    OnePasswordReference,
    LocalStore
}
