/*
 * Records the password source for a connection together with an optional reference and plaintext
 * value.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class ConnectionPasswordSelection
{
    public ConnectionPasswordSource Source
    {
        get;
        init;
    }

    public string Reference
    {
        get;
        init;
    }

    public string PlaintextPassword
    {
        get;
        init;
    }
}
