/*
 * Declares records for entries to pack into or list from an archive, and a resolver that locates
 * the native bridge library for this assembly's P/Invoke calls. EnsureRegistered installs the
 * resolver once. After that, each load request for the bridge name checks candidate paths in order
 * and loads the first existing file that loads without error. The order is an environment-variable
 * override, then a native subfolder, then the application directory. Other library names, or no
 * loadable candidate, return zero, and the runtime then uses its default search.
 */
using System.Buffers.Binary;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Lzw;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace RemoteAccessManager.Protocol.Files;

internal sealed record SevenZipSourceEntry(
    string SourcePath,
    string ArchivePath,
    bool IsDirectory);

internal sealed record SevenZipArchiveEntry(
    string Path,
    long Size,
    bool IsDirectory,
    bool IsEncrypted);

internal sealed record SevenZipArchiveListing(
    IReadOnlyList<SevenZipArchiveEntry> Entries,
    long TotalSize,
    bool HasEncryptedEntries);

internal static class SevenZipNativeLibraryResolver
{
    public const string LibraryName = "ram7zbridge";

    /// <summary>
    /// Set to 1 by the first EnsureRegistered call and never reset.
    /// </summary>
    private static int _registered;

    public static void EnsureRegistered()
    {
        // The atomic swap keeps concurrent callers from registering twice, since
        // SetDllImportResolver throws if the assembly already has a resolver.
        if (Interlocked.Exchange(ref _registered, 1) != 0)
        {
            return;
        }

        NativeLibrary.SetDllImportResolver(
            typeof(SevenZipNativeLibraryResolver).Assembly,
            (libraryName, assembly, searchPath) => Resolve(libraryName, assembly, searchPath));
    }

    private static IntPtr Resolve(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        // Returning zero here lets the runtime resolve other libraries itself.
        if (!string.Equals(libraryName, LibraryName, StringComparison.Ordinal))
        {
            return IntPtr.Zero;
        }

        foreach (var candidate in EnumerateCandidatePaths())
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            try
            {
                return NativeLibrary.Load(candidate);
            }
            catch (Exception ex) when (
                ex is IOException or BadImageFormatException or UnauthorizedAccessException or DllNotFoundException)
            {
                // Try the next candidate; returning zero leaves the default resolution in place.
            }
        }

        return IntPtr.Zero;
    }

    private static IEnumerable<string> EnumerateCandidatePaths()
    {
        var nativeLibraryFileName = GetNativeLibraryFileName();
        var configuredPath = Environment.GetEnvironmentVariable("RENTALIA_7Z_BRIDGE_PATH");
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var trimmedPath = configuredPath.Trim();
            // The setting may name a directory, to which the platform file name is appended, or
            // the library file itself.
            yield return Directory.Exists(trimmedPath)
                ? Path.Combine(trimmedPath, nativeLibraryFileName)
                : trimmedPath;
        }

        yield return Path.Combine(AppContext.BaseDirectory, "native", nativeLibraryFileName);
        yield return Path.Combine(AppContext.BaseDirectory, nativeLibraryFileName);
    }

    /// <summary>
    /// Any OS other than Windows or macOS gets the .so name.
    /// </summary>
    private static string GetNativeLibraryFileName()
    {
        if (OperatingSystem.IsWindows())
        {
            return "ram7zbridge.dll";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "libram7zbridge.dylib";
        }

        return "libram7zbridge.so";
    }
}
