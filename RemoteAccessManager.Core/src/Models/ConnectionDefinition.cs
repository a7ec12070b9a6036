/*
 * Mutable description of one saved connection, holding its address, grouping, per-protocol option
 * objects and username or password references, and able to report whether any of those references
 * points into a vault.
 */
using System;
using System.Collections.Generic;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Core.Models;

public sealed class ConnectionDefinition
{
    public string Id
    {
        get;
        set;
    }

    public string Name
    {
        get;
        set;
    }

    public string Type
    {
        get;
        set;
    }

    public string Group
    {
        get;
        set;
    }

    public string Host
    {
        get;
        set;
    }

    public int? Port
    {
        get;
        set;
    }

    public List<string> Tags
    {
        get;
        set;
    } = new List<string>();


    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Settings
    {
        get;
        set;
    } = new Dictionary<string, string>(StringComparer.Ordinal);


    /// <summary>
    /// Each option object starts as a fresh default instance, so a new definition has none of them
    /// null until a setter replaces one.
    /// </summary>
    public SshOptions Ssh
    {
        get;
        set;
    } = new SshOptions();


    public RdpOptions Rdp
    {
        get;
        set;
    } = new RdpOptions();


    public TunnelOptions Tunnel
    {
        get;
        set;
    } = new TunnelOptions();


    public bool Pinned
    {
        get;
        set;
    }

    public string Username
    {
        get;
        set;
    }

    public string UsernameRef
    {
        get;
        set;
    }

    public string PasswordRef
    {
        get;
        set;
    }

    /// <summary>
    /// True when any of the username, password or tunnel user references parses as a vault kind.
    /// </summary>
    public bool UsesVaultReferences()
    {
        return UsesVaultReference(UsernameRef) || UsesVaultReference(PasswordRef) || UsesVaultReference(Tunnel.UserRef);
    }

    /// <summary>
    /// A reference that fails to parse counts as not vault.
    /// </summary>
    private static bool UsesVaultReference(string reference)
    {
        return SecretReferenceParser.TryGetKind(reference, out SecretReferenceKind kind) && kind == SecretReferenceKind.Vault;
    }
}
