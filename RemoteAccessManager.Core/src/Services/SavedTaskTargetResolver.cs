using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public sealed record SavedTaskResolvedTarget(
    ConnectionDefinition Connection,
    ConnectionType ConnectionType,
    SavedTaskTransportDefinition Transport);

public sealed class SavedTaskTargetResolution
{
    public IReadOnlyList<ConnectionDefinition> SelectedConnections { get; init; } = Array.Empty<ConnectionDefinition>();

    public IReadOnlyList<SavedTaskResolvedTarget> Targets { get; init; } = Array.Empty<SavedTaskResolvedTarget>();

    public IReadOnlyList<string> MissingConnectionIds { get; init; } = Array.Empty<string>();

    public IReadOnlyList<ConnectionDefinition> UnsupportedConnections { get; init; } = Array.Empty<ConnectionDefinition>();
}

public static class SavedTaskTargetResolver
{
    /// <summary>
    /// A task with no usable ids or tags selects nothing. Matched connections whose type does not
    /// parse, or whose transport has no command, go to UnsupportedConnections instead of Targets.
    /// </summary>
    public static SavedTaskTargetResolution Resolve(
        SavedTaskDefinition task,
        IEnumerable<ConnectionDefinition> connections)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(connections);

        var availableConnections = connections.ToList();
        // Blank entries are dropped. Matching ignores case, so "Web" and "web" count as one
        // selector.
        var requestedIds = (task.TargetConnectionIds ?? new List<string>())
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var requestedTags = (task.TargetTags ?? new List<string>())
            .Where(static tag => !string.IsNullOrWhiteSpace(tag))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var selectedConnections = new List<ConnectionDefinition>();
        var selectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var foundRequestedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var connection in availableConnections)
        {
            if (!MatchesSelectors(connection, requestedIds, requestedTags))
            {
                continue;
            }

            // Connections without an id are never deduplicated. Ids matched only by tag also land
            // in foundRequestedIds, which does no harm because missing ids come from requestedIds
            // alone.
            if (!string.IsNullOrWhiteSpace(connection.Id))
            {
                foundRequestedIds.Add(connection.Id);
                // When ids repeat (ignoring case), only the first connection in input order is
                // kept.
                if (!selectedIds.Add(connection.Id))
                {
                    continue;
                }
            }

            selectedConnections.Add(connection);
        }

        var targets = new List<SavedTaskResolvedTarget>();
        var unsupportedConnections = new List<ConnectionDefinition>();
        foreach (var connection in selectedConnections)
        {
            if (TryResolveTarget(task, connection, out var target))
            {
                targets.Add(target!);
                continue;
            }

            unsupportedConnections.Add(connection);
        }

        // Sorted so the result does not depend on the order of the connection list.
        var missingConnectionIds = requestedIds
            .Where(id => !foundRequestedIds.Contains(id))
            .OrderBy(static id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new SavedTaskTargetResolution
        {
            SelectedConnections = selectedConnections,
            Targets = targets,
            MissingConnectionIds = missingConnectionIds,
            UnsupportedConnections = unsupportedConnections,
        };
    }

    private static bool MatchesSelectors(
        ConnectionDefinition connection,
        IReadOnlySet<string> requestedIds,
        IReadOnlySet<string> requestedTags)
    {
        // No selectors means no match, not match-all.
        if (requestedIds.Count == 0 && requestedTags.Count == 0)
        {
            return false;
        }

        if (!string.IsNullOrEmpty(connection.Id) && requestedIds.Contains(connection.Id))
        {
            return true;
        }

        if (requestedTags.Count == 0)
        {
            return false;
        }

        // Contains uses the set's case-insensitive comparer.
        return connection.Tags.Any(requestedTags.Contains);
    }

    private static bool TryResolveTarget(
        SavedTaskDefinition task,
        ConnectionDefinition connection,
        out SavedTaskResolvedTarget? target)
    {
        target = null;
        if (!ConnectionTypeParser.TryParse(connection.Type, out var connectionType))
        {
            return false;
        }

        // Only SSH and RDP have transports. Any other parsed type, or a type whose section has a
        // blank command, is unsupported.
        var transport = connectionType switch
        {
            ConnectionType.Ssh when HasCommand(task.Ssh) => task.Ssh,
            ConnectionType.Rdp when HasCommand(task.Rdp) => task.Rdp,
            _ => null,
        };

        if (transport is null)
        {
            return false;
        }

        target = new SavedTaskResolvedTarget(connection, connectionType, transport);
        return true;
    }

    private static bool HasCommand(SavedTaskTransportDefinition? transport)
        => !string.IsNullOrWhiteSpace(transport?.Command);
}
