/*
 * Maps connection type strings to IConnectionProvider instances so callers can ask whether a type
 * supports a service and create it. Providers passed to the constructor are kept in a
 * case-insensitive dictionary and checked first. Only when none matches are the optional sources
 * queried, on every lookup, since their results are not stored.
 */
using RemoteAccessManager.Core.Interfaces;
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public sealed class ConnectionProviderRegistry
{
    private readonly IConnectionProviderSource[] _sources;
    private readonly Dictionary<string, IConnectionProvider> _providers = new(StringComparer.OrdinalIgnoreCase);

    public ConnectionProviderRegistry(
        IEnumerable<IConnectionProvider> providers,
        IEnumerable<IConnectionProviderSource>? sources = null)
    {
        // Sources are copied once, so later changes to the passed sequence do not affect lookups.
        _sources = sources?.ToArray() ?? [];

        ArgumentNullException.ThrowIfNull(providers);
        foreach (var provider in providers)
        {
            ArgumentNullException.ThrowIfNull(provider);
            ArgumentException.ThrowIfNullOrWhiteSpace(provider.Id);
            // Ids with leading or trailing whitespace are rejected because lookups trim the
            // requested id; such a provider could never be found. Duplicates are matched ignoring
            // case.
            if (provider.Id != provider.Id.Trim() || !_providers.TryAdd(provider.Id, provider))
            {
                throw new ArgumentException($"Duplicate or invalid connection provider ID '{provider.Id}'.", nameof(providers));
            }
        }
    }

    /// <summary>
    /// Returns false for a blank or unknown provider id instead of throwing.
    /// </summary>
    public bool Supports<TService>(string providerId)
        where TService : class =>
        TryGetProvider(providerId, out var provider) && provider!.Supports<TService>();

    public TService CreateRequiredService<TService>(ConnectionDefinition connection)
        where TService : class
    {
        ArgumentNullException.ThrowIfNull(connection);
        // The connection's Type is used as the provider id. An unknown type, or a provider that
        // returns null for the service, ends in NotSupportedException.
        if (!TryGetProvider(connection.Type, out var provider))
        {
            throw new NotSupportedException($"Connection provider '{connection.Type}' is not registered.");
        }

        var service = provider!.CreateService<TService>(connection);
        if (service is null)
        {
            throw new NotSupportedException($"Connection provider '{provider.Id}' does not support {typeof(TService).Name}.");
        }

        return service;
    }

    private bool TryGetProvider(string? providerId, out IConnectionProvider? provider)
    {
        provider = null;
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return false;
        }

        var normalizedProviderId = providerId.Trim();
        if (_providers.TryGetValue(normalizedProviderId, out provider))
        {
            return true;
        }

        // Every source is asked, not just until the first match. If two sources both return a
        // provider, the lookup throws instead of picking one. A registered provider found above
        // always wins without querying sources.
        foreach (var source in _sources)
        {
            var sourceProvider = source.Find(normalizedProviderId);
            if (sourceProvider is null)
            {
                continue;
            }

            if (provider is not null)
            {
                throw new InvalidOperationException($"Ambiguous connection provider '{normalizedProviderId}'.");
            }

            provider = sourceProvider;
        }

        return provider is not null;
    }
}
