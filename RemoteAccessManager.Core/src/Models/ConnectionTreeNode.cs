/*
 * Immutable node for a tree of groups and connections, nesting through Children.
 */
using System.Collections.Generic;

namespace RemoteAccessManager.Core.Models;

public sealed class ConnectionTreeNode
{
    public required string Key
    {
        get;
        init;
    }

    public required string DisplayName
    {
        get;
        init;
    }

    public required bool IsGroup
    {
        get;
        init;
    }

    public bool IsServer
    {
        get;
        init;
    }

    public string SecondaryText
    {
        get;
        init;
    }

    public ConnectionDefinition Connection
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to an empty array, so leaf nodes can be enumerated without a null check unless
    /// Children is explicitly set to null.
    /// </summary>
    public IReadOnlyList<ConnectionTreeNode> Children
    {
        get;
        init;
    } = System.Array.Empty<ConnectionTreeNode>();
}
