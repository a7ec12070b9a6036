/*
 * Holds the active AppConfiguration in a settable property, starting from a default-constructed
 * instance.
 */
using RemoteAccessManager.Core.Interfaces;
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public sealed class RuntimeContext : IRuntimeContext
{
    public AppConfiguration CurrentConfiguration { get; set; } = new();
}
