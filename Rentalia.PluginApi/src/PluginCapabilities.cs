/*
 * Holds capability identifier strings as constants, copied into calling code at compile time.
 */
namespace Rentalia.PluginApi;

public static class PluginCapabilities
{
    public const string ReadFiles = "files.read";
    public const string WriteFilesConditionally = "files.writeConditional";
}
