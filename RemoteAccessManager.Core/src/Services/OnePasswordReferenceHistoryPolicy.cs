/*
 * Keeps a short, newest-first history of 1Password references with display names. Normalize cleans
 * any list by dropping null or invalid entries, collapsing duplicates and capping the size. Record
 * places a new use at the front and adds the cleaned remainder after it. Both methods validate
 * references through OnePasswordReferenceParser and store its normalized form.
 */
using RemoteAccessManager.Core.Models;
using System.Text;

namespace RemoteAccessManager.Core.Services;

public static class OnePasswordReferenceHistoryPolicy
{
    public const int MaximumEntryCount = 12;
    public const int MaximumReferenceLength = 2048;
    public const int MaximumDisplayNameLength = 200;

    public static IReadOnlyList<OnePasswordReferenceHistoryEntry> Normalize(
        IEnumerable<OnePasswordReferenceHistoryEntry> entries)
    {
        var normalized = new List<OnePasswordReferenceHistoryEntry>();
        var references = new HashSet<string>(StringComparer.Ordinal);

        // A null input counts as empty. The entries are sorted newest first, so when a reference
        // appears twice, the most recent one is kept.
        foreach (var entry in (entries ?? [])
                     .Where(entry => entry is not null)
                     .OrderByDescending(entry => entry.LastUsedUtc))
        {
            if (!TryNormalizeReference(entry.Reference, out var normalizedReference) ||
                !references.Add(normalizedReference))
            {
                continue;
            }

            normalized.Add(new OnePasswordReferenceHistoryEntry
            {
                Reference = normalizedReference,
                DisplayName = NormalizeDisplayName(entry.DisplayName, normalizedReference),
                LastUsedUtc = entry.LastUsedUtc,
            });

            if (normalized.Count == MaximumEntryCount) break;
        }

        return normalized;
    }

    public static IReadOnlyList<OnePasswordReferenceHistoryEntry> Record(
        IEnumerable<OnePasswordReferenceHistoryEntry> entries,
        string reference,
        string? displayName,
        DateTimeOffset lastUsedUtc)
    {
        // An invalid reference throws instead of being skipped, unlike Normalize.
        if (!TryNormalizeReference(reference, out var normalizedReference))
            throw new ArgumentException("A valid op:// reference is required.", nameof(reference));

        var updated = new List<OnePasswordReferenceHistoryEntry>
        {
            new()
            {
                Reference = normalizedReference,
                DisplayName = NormalizeDisplayName(displayName, normalizedReference),
                LastUsedUtc = lastUsedUtc,
            },
        };
        // Normalize already removes duplicates. Dropping the recorded reference and taking 11
        // others keeps the result at no more than 12 entries.
        updated.AddRange(Normalize(entries)
            .Where(entry => !string.Equals(entry.Reference, normalizedReference, StringComparison.Ordinal))
            .Take(MaximumEntryCount - 1));
        return updated;
    }

    private static bool TryNormalizeReference(string? value, out string normalizedReference)
    {
        normalizedReference = string.Empty;
        // The length limit is checked on the raw value before the parser trims it.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumReferenceLength)
            return false;
        if (!OnePasswordReferenceParser.TryParse(value, out var parsed, out _))
            return false;

        normalizedReference = parsed!.Value;
        return true;
    }

    private static string NormalizeDisplayName(string? value, string fallback)
    {
        // A blank name falls back to the reference itself.
        var trimmed = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        var normalized = new StringBuilder(Math.Min(trimmed.Length, MaximumDisplayNameLength));
        var previousWasSeparator = false;
        foreach (var character in trimmed)
        {
            if (normalized.Length == MaximumDisplayNameLength) break;
            // Each run of whitespace or control characters becomes a single space, and leading
            // runs are dropped, so "  My\t\tVault " becomes "My Vault".
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                if (normalized.Length > 0 && !previousWasSeparator)
                    normalized.Append(' ');
                previousWasSeparator = true;
                continue;
            }

            normalized.Append(character);
            previousWasSeparator = false;
        }

        // Stopping at 200 characters can leave a trailing space, which is trimmed here, so the
        // result may be 199 characters.
        return normalized.ToString().TrimEnd();
    }
}
