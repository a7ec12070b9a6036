/*
 * Immutable request for running one command; only Command is required, and every other option
 * stays null or false unless set in the initializer.
 */
using System;

namespace RemoteAccessManager.Core.Models;

public sealed record CommandExecutionRequest
{
    public required string Command
    {
        get;
        init;
    }

    public string WorkingDirectory
    {
        get;
        init;
    }

    public string Shell
    {
        get;
        init;
    }

    public bool RunAsAdministrator
    {
        get;
        init;
    }

    public TimeSpan? Timeout
    {
        get;
        init;
    }

    /// <summary>
    /// Record equality compares this array by reference, not by content.
    /// </summary>
    public byte[] StandardInput
    {
        get;
        init;
    }

    public int? MaxOutputCharacters
    {
        get;
        init;
    }

    public bool UseSystemShell
    {
        get;
        init;
    }

    public bool PreferSharedTransport
    {
        get;
        init;
    }
}
