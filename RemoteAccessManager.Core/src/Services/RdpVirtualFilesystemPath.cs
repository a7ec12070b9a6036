/*
 * Validates RDP share names and virtual paths and returns a cleaned form or an error message. Each
 * method returns false on failure, always sets both out strings, and leaves normalized empty when
 * it fails.
 */
namespace RemoteAccessManager.Core.Services;

public static class RdpVirtualFilesystemPath
{
    private static readonly char[] InvalidShareNameCharacters = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
    private static readonly char[] InvalidVirtualPathCharacters = ['\\', ':', '*', '?', '"', '<', '>', '|'];

    public static bool TryNormalizeShareName(string? value, out string normalized, out string error)
    {
        normalized = string.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            error = "Share name is required.";
            return false;
        }

        var trimmed = value.Trim();

        if (trimmed.IndexOfAny(InvalidShareNameCharacters) >= 0)
        {
            error = "Share name contains unsupported characters.";
            return false;
        }

        // The 63-character limit applies after trimming.
        if (trimmed.Length > 63)
        {
            error = "Share name must be 63 characters or shorter.";
            return false;
        }

        normalized = trimmed;
        error = string.Empty;
        return true;
    }

    public static bool TryNormalizeVirtualPath(string? value, out string normalized, out string error)
    {
        normalized = string.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            error = "Virtual path is required.";
            return false;
        }

        // Backslashes are turned into forward slashes before any check, so "\\a\\b" is treated
        // like "/a/b".
        var trimmed = value.Trim().Replace('\\', '/');

        if (!trimmed.StartsWith("/", StringComparison.Ordinal))
        {
            error = "Virtual path must start with '/'.";
            return false;
        }

        // Empty segments are dropped and segments are trimmed, so "/a//b /" is reduced to segments
        // a and b.
        var segments = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // A path made only of slashes, such as "/" or "//", has no segments and is rejected.
        if (segments.Length == 0)
        {
            error = "Virtual path must not be the filesystem root.";
            return false;
        }

        foreach (var segment in segments)
        {
            if (segment is "." or "..")
            {
                error = "Virtual path cannot contain '.' or '..' segments.";
                return false;
            }

            if (segment.IndexOfAny(InvalidVirtualPathCharacters) >= 0)
            {
                error = "Virtual path contains unsupported characters.";
                return false;
            }
        }

        // The result always has a single leading slash and no trailing slash, for example
        // "/Share/docs".
        normalized = "/" + string.Join('/', segments);
        error = string.Empty;
        return true;
    }
}
