using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class OnePasswordReferenceParser
{
    private const string SchemePrefix = "op://";

    public static bool TryParse(string? reference, out OnePasswordReference? onePasswordReference, out string? error)
    {
        onePasswordReference = null;
        error = null;

        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        var value = reference.Trim();

        // The prefix is matched case-insensitively, and the value is rebuilt below with a
        // lowercase prefix.
        if (!value.StartsWith(SchemePrefix, StringComparison.OrdinalIgnoreCase))
        {
            error = "1Password reference must use the format 'op://<vault>/<item>/[section/]<field>'.";
            return false;
        }

        if (value.IndexOfAny(['\r', '\n', '\0']) >= 0 || value.Contains('#', StringComparison.Ordinal))
        {
            error = "1Password reference contains invalid characters. Encode special path characters in the URI.";
            return false;
        }

        var queryDelimiter = value.IndexOf('?', StringComparison.Ordinal);
        // Text after '?' is left out of the path checks but kept in Value.
        var path = queryDelimiter < 0
            ? value[SchemePrefix.Length..]
            : value[SchemePrefix.Length..queryDelimiter];
        var pathSegments = path.Split('/');

        if (pathSegments.Length < 3 || pathSegments.Any(string.IsNullOrWhiteSpace))
        {
            error = "1Password reference must include a vault, item, and field path.";
            return false;
        }

        if (queryDelimiter >= 0 && queryDelimiter == value.Length - 1)
        {
            error = "1Password reference query cannot be empty.";
            return false;
        }

        onePasswordReference = new OnePasswordReference
        {
            Value = $"{SchemePrefix}{value[SchemePrefix.Length..]}",
            Vault = pathSegments[0],
            Item = pathSegments[1],
            FieldPath = pathSegments[2..],
        };

        return true;
    }
}
