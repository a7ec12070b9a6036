/*
 * Positional record of a service state with an optional reason, null by default.
 */
namespace RemoteAccessManager.Core.Models;

public sealed record ConnectionServiceAvailability(ConnectionServiceState State, string Reason = null);
