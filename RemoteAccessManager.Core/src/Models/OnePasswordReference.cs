/*
 * A 1Password reference: its Value plus vault, item and field path segments.
 */
namespace RemoteAccessManager.Core.Models;

public sealed record OnePasswordReference
{
    public required string Value { get; init; }
    public required string Vault { get; init; }
    public required string Item { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not element by element.
    /// </summary>
    public required IReadOnlyList<string> FieldPath { get; init; }
}
