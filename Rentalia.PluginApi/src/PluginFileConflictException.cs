namespace Rentalia.PluginApi;

/// <summary>
/// Kastes når en filskrivning kommer i konflikt med filens aktuelle tilstand.
/// </summary>
public sealed class PluginFileConflictException(string message) : IOException(message);
