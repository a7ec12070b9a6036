/*
 * Pairs an edited connection with the password choice made for it; both are required.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class ConnectionEditorResult
{
    public required ConnectionDefinition Connection
    {
        get;
        init;
    }

    public required ConnectionPasswordSelection Password
    {
        get;
        init;
    }
}
