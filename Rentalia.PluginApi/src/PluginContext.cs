namespace Rentalia.PluginApi;

/// <summary>
/// Adgangskontekst for en plugin-aktivering: målet, filadgang, dialoger
/// og pluginens databibliotek.
/// </summary>
public sealed record PluginContext(
    PluginTarget Target,
    IPluginFiles Files,
    IPluginDialogs Dialogs,
    string DataDirectory);

/// <summary>
/// En fil med sti, indhold og version.
/// </summary>
public sealed record PluginFile(
    string Path,
    byte[] Bytes,
    string Version);

/// <summary>
/// Angiver om en plugin må skrive, eventuelt med en begrundelse.
/// </summary>
public sealed record PluginFileAccess(
    PluginWriteAccess WriteAccess,
    string? Reason = null);
