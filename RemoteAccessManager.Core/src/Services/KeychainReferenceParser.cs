using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class KeychainReferenceParser
{
    public static bool TryParse(string? reference, out KeychainReference? keychainReference, out string? error)
    {
        keychainReference = null;
        error = null;

        // For null or blank input, the method returns false while the error stays null. An absent
        // reference can therefore be told apart from a malformed one.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        const string prefix = "keychain://";
        var text = reference.Trim();
        if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            error = "Keychain reference must use the format 'keychain://<service>/<account>'.";
            return false;
        }

        var path = text[prefix.Length..];
        var slash = path.IndexOf('/');
        var service = Uri.UnescapeDataString(slash < 0 ? path : path[..slash]).Trim();
        // For example, the path "ssh/team/ alice" gives service "ssh" and account "team/alice". A
        // path with no slash leaves the account empty, which fails the check below.
        var account = string.Join(
            '/',
            (slash < 0 ? string.Empty : path[slash..])
                .Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString));

        if (string.IsNullOrWhiteSpace(service) || string.IsNullOrWhiteSpace(account))
        {
            error = "Keychain reference must include both a service and account path.";
            return false;
        }

        keychainReference = new KeychainReference
        {
            Service = service,
            Account = account
        };

        return true;
    }

    public static string BuildReference(string service, string account)
    {
        // Blank or null arguments throw instead of producing an error string, unlike TryParse.
        ArgumentException.ThrowIfNullOrWhiteSpace(service);
        ArgumentException.ThrowIfNullOrWhiteSpace(account);

        var encodedService = Uri.EscapeDataString(service.Trim());
        var encodedAccount = string.Join(
            '/',
            account
                .Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.EscapeDataString));

        return $"keychain://{encodedService}/{encodedAccount}";
    }
}
