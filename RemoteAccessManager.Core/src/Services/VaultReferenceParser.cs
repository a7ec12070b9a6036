/*
 * Splits a vault reference at its last "#" into a trimmed secret path and a trimmed field name,
 * and returns false with an error message when the shape is wrong. Blank input returns false and
 * sets no error.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class VaultReferenceParser
{
    public static bool TryParse(
        string? reference,
        out VaultReference? vaultReference,
        out string? error)
    {
        vaultReference = null;
        error = null;

        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        // Using the last "#" lets the path itself contain "#"; for example, "kv/a#b#user" gives
        // path "kv/a#b" and field "user", while a "#" at the first or last position is rejected.
        var hashIndex = reference.LastIndexOf('#');
        if (hashIndex <= 0 || hashIndex == reference.Length - 1)
        {
            error = "Vault reference must use the format '<secret-path>#<field>'.";
            return false;
        }

        var secretPath = reference[..hashIndex].Trim();
        var field = reference[(hashIndex + 1)..].Trim();
        if (string.IsNullOrWhiteSpace(secretPath) || string.IsNullOrWhiteSpace(field))
        {
            error = "Vault reference must include both a secret path and a field name.";
            return false;
        }

        vaultReference = new VaultReference
        {
            SecretPath = secretPath,
            Field = field,
        };
        return true;
    }
}
