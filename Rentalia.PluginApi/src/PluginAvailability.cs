/*
 * Declares a plugin's availability and write-access states, whose unset values are Available and
 * Unknown.
 */
namespace Rentalia.PluginApi;

public enum PluginAvailabilityState { Available, ReadOnly, Unavailable }

public enum PluginWriteAccess { Unknown, Allowed, Denied }
