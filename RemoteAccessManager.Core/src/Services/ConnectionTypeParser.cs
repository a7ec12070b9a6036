/*
 * Maps a type string to ConnectionType, accepting only "ssh" or "rdp" in any case, with
 * surrounding whitespace ignored. Anything else, including null or blank, returns false and leaves
 * the type as Unknown.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class ConnectionTypeParser
{
    public static bool TryParse(string? value, out ConnectionType type)
    {
        type = ConnectionType.Unknown;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        switch (value.Trim().ToLowerInvariant())
        {
            case "ssh":
                type = ConnectionType.Ssh;
                return true;
            case "rdp":
                type = ConnectionType.Rdp;
                return true;
            default:
                return false;
        }
    }
}
