/*
 * Sorts a secret reference string by its scheme prefix and checks it with the matching parser,
 * then reports the kind and any error message. The prefix checks ignore case. A reference with
 * neither prefix is handed to the vault parser, which expects a path, then "#", then a field.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class SecretReferenceParser
{
    public static bool TryParse(
        string? reference,
        out SecretReferenceKind kind,
        out string? error)
    {
        // Kind starts as Vault, so it still reads Vault after a failed parse; callers must check
        // the return value before trusting it.
        kind = SecretReferenceKind.Vault;
        error = null;

        if (string.IsNullOrWhiteSpace(reference))
        {
            error = "Secret reference is empty.";
            return false;
        }

        if (reference.StartsWith("keychain://", StringComparison.OrdinalIgnoreCase))
        {
            var parsed = KeychainReferenceParser.TryParse(reference, out _, out error);
            if (parsed)
            {
                kind = SecretReferenceKind.Keychain;
            }

            return parsed;
        }

        if (reference.StartsWith("op://", StringComparison.OrdinalIgnoreCase))
        {
            var parsed = OnePasswordReferenceParser.TryParse(reference, out _, out error);
            if (parsed)
            {
                kind = SecretReferenceKind.OnePassword;
            }

            return parsed;
        }

        // For example, "db/prod#password" has no scheme prefix and parses here as Vault.
        var vaultParsed = VaultReferenceParser.TryParse(reference, out _, out error);
        if (vaultParsed)
        {
            kind = SecretReferenceKind.Vault;
        }

        return vaultParsed;
    }

    public static bool TryGetKind(string? reference, out SecretReferenceKind kind)
    {
        // The error text is dropped, so callers only learn whether the reference is valid and what
        // kind it is.
        return TryParse(reference, out kind, out _);
    }
}
