/*
 * Provider keyed by Id that reports which service types it supports and creates them per
 * connection.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionProvider
{
    string Id { get; }

    bool Supports<TService>()
        where TService : class;

    TService CreateService<TService>(ConnectionDefinition connection)
        where TService : class;
}
