/*
 * Points the runtime at a caller-chosen path for the bridge library. Call EnsureRegistered before
 * the first call into the bridge. The first call installs Resolve for the interop assembly, and
 * later calls only replace the stored path. Resolve returns zero for other library names or an
 * empty path, which leaves loading to default probing.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace RemoteAccessManager.RdpNative.Interop;

public static class RentaliaNativeLibraryResolver
{
    private static readonly object SyncRoot = new();
    private static string? _libraryPath;
    private static bool _registered;

    public static void EnsureRegistered(string libraryPath)
    {
        lock (SyncRoot)
        {
            _libraryPath = libraryPath;
            if (_registered)
            {
                return;
            }

            // SetDllImportResolver throws if a resolver is already set for the assembly, which is
            // why the flag guards it.
            NativeLibrary.SetDllImportResolver(typeof(RentaliaNativeMethods).Assembly, Resolve);
            _registered = true;
        }
    }

    private static nint Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!string.Equals(libraryName, RentaliaNativeMethods.LibraryName, StringComparison.Ordinal) &&
            !string.Equals(libraryName, RentaliaNativeMethods.LibraryFileStem, StringComparison.Ordinal))
        {
            return nint.Zero;
        }

        if (string.IsNullOrWhiteSpace(_libraryPath))
        {
            return nint.Zero;
        }

        return NativeLibrary.Load(_libraryPath);
    }
}
