/*
 * Decides whether a connection passes a free-text search by splitting the query on spaces and
 * requiring every term to match. A term written as tag:x or #x is checked only against the
 * connection's tags. Any other term matches case-insensitively as a substring of the name, host,
 * type, group or space-joined tags.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class ConnectionSearchMatcher
{
    /// <summary>
    /// A null or blank query matches everything. Repeated spaces produce no empty terms because
    /// they are removed before matching.
    /// </summary>
    public static bool Matches(ConnectionDefinition connection, string query) =>
        string.IsNullOrWhiteSpace(query)
        || query
            .Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .All(term => MatchesTerm(connection, term));

    private static bool MatchesTerm(ConnectionDefinition connection, string term)
    {
        if (TryGetTagFilter(term, out var tagQuery))
        {
            return connection.Tags.Any(tag =>
                !string.IsNullOrWhiteSpace(tag)
                && tag.Contains(tagQuery, StringComparison.OrdinalIgnoreCase));
        }

        return new[]
        {
            connection.Name,
            connection.Host,
            connection.Type,
            connection.Group,
            string.Join(' ', connection.Tags)
        }.Any(value => !string.IsNullOrWhiteSpace(value) && value.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A bare "tag:" or "#" yields an empty query and returns false, so that term falls back to a
    /// plain substring search for the literal text. The "tag:" prefix is case-insensitive, so
    /// "TAG:web" also works.
    /// </summary>
    private static bool TryGetTagFilter(string term, out string tagQuery)
    {
        if (term.StartsWith("tag:", StringComparison.OrdinalIgnoreCase))
        {
            tagQuery = term[4..].Trim();
            return !string.IsNullOrWhiteSpace(tagQuery);
        }

        if (term.StartsWith('#'))
        {
            tagQuery = term[1..].Trim();
            return !string.IsNullOrWhiteSpace(tagQuery);
        }

        tagQuery = string.Empty;
        return false;
    }
}
