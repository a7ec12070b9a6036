/*
 * Kinds of secret reference, with Vault as the zero default value.
 */
namespace RemoteAccessManager.Core.Models;

public enum SecretReferenceKind
{
    Vault,
    Keychain,
    OnePassword
}
