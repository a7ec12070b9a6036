/*
 * Checks that a username reference and a password reference point into the same secret, for the
 * two secret kinds that support pairing. Each reference is parsed by its kind's parser, and the
 * check stops at the first failure. It reports that parser's error, or a default message when the
 * parser gives none. The parsed locations are then compared ordinally, so a difference in case
 * alone counts as a mismatch. On success the error is an empty string.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class CredentialReferencePairValidator
{
    public static bool TryValidate(
        SecretReferenceKind expectedKind,
        string usernameReference,
        string passwordReference,
        out string error)
    {
        switch (expectedKind)
        {
            case SecretReferenceKind.Vault:
                return TryValidateVault(usernameReference, passwordReference, out error);
            case SecretReferenceKind.OnePassword:
                return TryValidateOnePassword(usernameReference, passwordReference, out error);
            // Every other kind is rejected here before either reference is parsed.
            default:
                error = "Paired credential references are supported only for Vault and 1Password.";
                return false;
        }
    }

    private static bool TryValidateVault(string usernameReference, string passwordReference, out string error)
    {
        if (!VaultReferenceParser.TryParse(usernameReference, out var username, out var usernameError))
        {
            error = usernameError ?? "Vault username reference is required.";
            return false;
        }

        if (!VaultReferenceParser.TryParse(passwordReference, out var password, out var passwordError))
        {
            error = passwordError ?? "Vault password reference is required.";
            return false;
        }

        // Only the secret path must match. The two references may name different fields of that
        // one path.
        if (!string.Equals(username.SecretPath, password.SecretPath, StringComparison.Ordinal))
        {
            error = "Vault username and password must use fields from the same secret path.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryValidateOnePassword(string usernameReference, string passwordReference, out string error)
    {
        if (!OnePasswordReferenceParser.TryParse(usernameReference, out var username, out var usernameError))
        {
            error = usernameError ?? "1Password username reference is required.";
            return false;
        }

        if (!OnePasswordReferenceParser.TryParse(passwordReference, out var password, out var passwordError))
        {
            error = passwordError ?? "1Password password reference is required.";
            return false;
        }

        // Both the vault and the item must match exactly, so the same item name in two different
        // vaults is rejected.
        if (!string.Equals(username.Vault, password.Vault, StringComparison.Ordinal)
            || !string.Equals(username.Item, password.Item, StringComparison.Ordinal))
        {
            error = "1Password username and password must come from the same item.";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
