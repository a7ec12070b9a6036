/*
 * Holds the current application configuration, which can be read and replaced at runtime.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IRuntimeContext
{
    AppConfiguration CurrentConfiguration { get; set; }
}
