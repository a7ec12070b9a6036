/*
 * Turns a flat list of connections into a display tree. Connections are filtered by the search
 * matcher and placed under nested group nodes built from their slash-separated Group path. Each
 * level is then emitted with its subgroups first, followed by its connection entries. Within one
 * level, connections sharing the same trimmed name and host (case-insensitive) are collapsed under
 * a single server node whose children are labelled by connection type. Group nodes live in a
 * private mutable tree and become ConnectionTreeNode objects only when BuildChildren runs at the
 * end.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public sealed class ConnectionTreeBuilder
{
    public IReadOnlyList<ConnectionTreeNode> BuildTree(
        IEnumerable<ConnectionDefinition> connections,
        string? searchQuery = null)
    {
        // The root has an empty key so that top-level child keys get no leading slash.
        var root = new GroupNode(string.Empty, string.Empty);

        // Sorting by group then name fixes the order connections enter each node's list. The final
        // sort at each level is stable, so this order still breaks ties between nodes that have
        // equal display text.
        foreach (var connection in connections.Where(connection => ConnectionSearchMatcher.Matches(connection, searchQuery)).OrderBy(connection => connection.Group, StringComparer.OrdinalIgnoreCase).ThenBy(connection => connection.Name, StringComparer.OrdinalIgnoreCase))
        {
            AddConnection(root, connection);
        }

        return root.BuildChildren();
    }

    private static void AddConnection(GroupNode root, ConnectionDefinition connection)
    {
        var current = root;

        // Blank segments are dropped, so "Prod//Web " and "Prod/Web" land in the same node. A null
        // or empty group keeps the connection at the root.
        foreach (var segment in (connection.Group ?? string.Empty).Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            current = current.GetOrAddChild(segment);
        }

        current.Connections.Add(connection);
    }

    private sealed class GroupNode
    {
        /// <summary>
        /// Keys are compared case-insensitively, so "prod" and "Prod" share one node that keeps
        /// whichever spelling arrived first. The sorted order also makes subgroups come out
        /// alphabetically.
        /// </summary>
        private readonly SortedDictionary<string, GroupNode> _children = new(StringComparer.OrdinalIgnoreCase);

        public GroupNode(string key, string displayName)
        {
            Key = key;
            DisplayName = displayName;
            Connections = [];
        }

        public string Key { get; }
        public string DisplayName { get; }
        public List<ConnectionDefinition> Connections { get; }

        public GroupNode GetOrAddChild(string name)
        {
            if (_children.TryGetValue(name, out var existing))
            {
                return existing;
            }

            // For example, child "Web" under the node keyed "Prod" gets the key "Prod/Web".
            var childKey = string.IsNullOrEmpty(Key) ? name : $"{Key}/{name}";
            var child = new GroupNode(childKey, name);
            _children.Add(name, child);
            return child;
        }

        public IReadOnlyList<ConnectionTreeNode> BuildChildren()
        {
            var nodes = new List<ConnectionTreeNode>();

            foreach (var child in _children.Values)
            {
                nodes.Add(new ConnectionTreeNode
                {
                    Key = $"group:{child.Key}",
                    DisplayName = child.DisplayName,
                    IsGroup = true,
                    Children = child.BuildChildren()
                });
            }

            // Reference equality tracks each connection object individually, even if two objects
            // would compare equal.
            var groupedConnections = new HashSet<ConnectionDefinition>(ReferenceEqualityComparer.Instance);
            var serverNodes = new List<ConnectionTreeNode>();

            // Only name and host pairs shared by at least two connections become server nodes. A
            // connection whose pair is unique stays a plain entry.
            foreach (var serverGroup in Connections
                .Where(CanGroupAsServer)
                .GroupBy(BuildServerIdentity, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1)
                .OrderBy(group => group.First().Name, StringComparer.OrdinalIgnoreCase))
            {
                // Children are ordered by type then Id, and the first one supplies the server
                // node's key, name casing and host text.
                var serverConnections = serverGroup
                    .OrderBy(connection => connection.Type, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(connection => connection.Id, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                foreach (var connection in serverConnections)
                {
                    groupedConnections.Add(connection);
                }

                var first = serverConnections[0];
                serverNodes.Add(new ConnectionTreeNode
                {
                    Key = BuildServerNodeKey(first),
                    DisplayName = first.Name.Trim(),
                    SecondaryText = first.Host.Trim(),
                    IsGroup = false,
                    IsServer = true,
                    Children = serverConnections.Select(connection => BuildConnectionNode(connection, isServerChild: true)).ToArray()
                });
            }

            serverNodes.AddRange(Connections
                .Where(connection => !groupedConnections.Contains(connection))
                .Select(connection => BuildConnectionNode(connection, isServerChild: false)));

            // Server nodes and plain connections are sorted together by display name, then host,
            // so they interleave alphabetically after the group nodes.
            nodes.AddRange(serverNodes
                .OrderBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(node => node.SecondaryText, StringComparer.OrdinalIgnoreCase));

            return nodes;
        }

        private static bool CanGroupAsServer(ConnectionDefinition connection) =>
            !string.IsNullOrWhiteSpace(connection.Name) && !string.IsNullOrWhiteSpace(connection.Host);

        private static string BuildServerIdentity(ConnectionDefinition connection) =>
            $"{connection.Name.Trim()}\u001F{connection.Host.Trim()}";

        /// <summary>
        /// Each part is escaped so that separators inside values cannot blur the boundaries. For
        /// example, group "Prod/Web", name "db" and host "h" give "server:Prod%2FWeb:db@h".
        /// </summary>
        private string BuildServerNodeKey(ConnectionDefinition connection) =>
            $"server:{Uri.EscapeDataString(Key)}:{Uri.EscapeDataString(connection.Name.Trim())}@{Uri.EscapeDataString(connection.Host.Trim())}";

        private static ConnectionTreeNode BuildConnectionNode(ConnectionDefinition connection, bool isServerChild) => new()
        {
            Key = $"connection:{connection.Id}",
            DisplayName = isServerChild ? GetConnectionTypeName(connection) : connection.Name ?? connection.Id ?? "(unnamed)",
            SecondaryText = isServerChild ? null : connection.Host,
            IsGroup = false,
            Connection = connection
        };

        private static string GetConnectionTypeName(ConnectionDefinition connection)
        {
            // SSH and RDP get readable labels. Other types are shown upper-cased, and a null type
            // shows "Connection".
            if (!ConnectionTypeParser.TryParse(connection.Type, out var type))
            {
                return connection.Type?.ToUpperInvariant() ?? "Connection";
            }

            return type switch
            {
                ConnectionType.Ssh => "Terminal",
                ConnectionType.Rdp => "Remote Desktop",
                _ => connection.Type?.ToUpperInvariant() ?? "Connection"
            };
        }
    }
}
