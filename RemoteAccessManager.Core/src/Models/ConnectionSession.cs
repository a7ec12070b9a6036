/*
 * Immutable snapshot of one started session for a connection; identity, title, kind, status and
 * sanitized command line are required at construction.
 */
using System;

namespace RemoteAccessManager.Core.Models;

public sealed class ConnectionSession
{
    /// <summary>
    /// Each instance gets a fresh Guid unless the initializer supplies one.
    /// </summary>
    public Guid Id
    {
        get;
        init;
    } = Guid.NewGuid();


    public required string ConnectionId
    {
        get;
        init;
    }

    public required string Title
    {
        get;
        init;
    }

    public required string Kind
    {
        get;
        init;
    }

    public required string Status
    {
        get;
        init;
    }

    public required string SanitizedCommandLine
    {
        get;
        init;
    }

    public string BundledAgentLaunchCommand
    {
        get;
        init;
    }

    public string BundledAgentElevatedLaunchCommand
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to local time at construction.
    /// </summary>
    public DateTimeOffset StartedAt
    {
        get;
        init;
    } = DateTimeOffset.Now;

}
