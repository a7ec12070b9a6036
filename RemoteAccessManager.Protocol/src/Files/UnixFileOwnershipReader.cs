/*
 * Resolves the owner and group of a local path on macOS or Linux into display text, using the .NET
 * native shim for stat and the C library's reentrant passwd and group lookups. Read stats the
 * path, then Resolve turns each numeric id into "name (id)" or just the id, caching results per
 * instance. LookupName picks the Darwin or Linux struct layout by platform and retries with larger
 * buffers. Missing libraries, failed stats and unknown ids yield null or numeric text rather than
 * exceptions.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Collections.Generic;
namespace RemoteAccessManager.Protocol.Files;

/// <summary>Reads local POSIX owner lookups without shelling out on native targets.</summary>
public sealed class UnixFileOwnershipReader
{
    /// <summary>
    /// Entries are never evicted, so an id keeps its first resolved text for this instance's
    /// lifetime.
    /// </summary>
    private readonly Dictionary<uint, string> _owners = [];
    private readonly Dictionary<uint, string> _groups = [];

    /// <summary>Reads owner information for an absolute local path.</summary>
    public UnixFileOwnership? Read(string path)
    {
        // Other platforms return null before any native call is attempted.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux()) return null;
        try
        {
            // A nonzero result means the path could not be stat'ed, and the caller gets null.
            if (Stat(path, out FileStatus status) != 0) return null;
            return new(Resolve(status.UserId, _owners, false), Resolve(status.GroupId, _groups, true));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    [DllImport("System.Native", EntryPoint = "SystemNative_Stat")]
    private static extern int Stat([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out FileStatus status);

    [DllImport("libSystem", EntryPoint = "getpwuid_r")]
    private static extern int DarwinGetUser(
        uint id, out DarwinPasswd account, nint buffer, nuint length, out nint result);

    [DllImport("libc", EntryPoint = "getpwuid_r")]
    private static extern int LinuxGetUser(
        uint id, out LinuxPasswd account, nint buffer, nuint length, out nint result);

    [DllImport("libSystem", EntryPoint = "getgrgid_r")]
    private static extern int DarwinGetGroup(
        uint id, out NativeGroup group, nint buffer, nuint length, out nint result);

    [DllImport("libc", EntryPoint = "getgrgid_r")]
    private static extern int LinuxGetGroup(
        uint id, out NativeGroup group, nint buffer, nuint length, out nint result);

    private static string Resolve(uint id, Dictionary<uint, string> cache, bool isGroup)
    {
        if (cache.TryGetValue(id, out string? value)) return value;
        string idText = id.ToString(CultureInfo.InvariantCulture);
        string? display = LookupName(id, isGroup);
        // For example, gid 20 named "staff" gives "staff (20)", while a failed lookup gives "20".
        value = string.IsNullOrEmpty(display) ? idText : display + " (" + idText + ")";
        cache.Add(id, value);
        return value;
    }

    private static string? LookupName(uint id, bool isGroup)
    {
        // The buffer starts at 4 KiB and doubles up to 1 MiB, which allows nine attempts.
        for (int length = 4_096; length <= 1_048_576; length *= 2)
        {
            nint buffer = Marshal.AllocHGlobal(length);
            try
            {
                int code; nint result, name;
                if (isGroup)
                {
                    code = OperatingSystem.IsMacOS()
                        ? DarwinGetGroup(id, out NativeGroup value, buffer, (nuint)length, out result)
                        : LinuxGetGroup(id, out value, buffer, (nuint)length, out result);
                    name = value.Name;
                }
                else if (OperatingSystem.IsMacOS())
                {
                    code = DarwinGetUser(id, out DarwinPasswd value, buffer, (nuint)length, out result);
                    name = value.Name;
                }
                else
                {
                    code = LinuxGetUser(id, out LinuxPasswd value, buffer, (nuint)length, out result);
                    name = value.Name;
                }
                // Success with a zero result pointer means no entry exists for the id. The name
                // points into the buffer, so it is copied here before finally frees it.
                if (code == 0) return result == 0 ? null : Marshal.PtrToStringUTF8(name);
                // 34 is ERANGE, meaning the buffer was too small, so the loop retries with double
                // the size. Any other error stops the lookup.
                if (code != 34) return null;
            }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { return null; }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // Reached only when even the 1 MiB buffer was too small.
        return null;
    }

    /// <summary>
    /// The field order must match the native shim's layout, though only UserId and GroupId are
    /// read.
    /// </summary>
    private struct FileStatus
    {
        public int Flags, Mode;
        public uint UserId, GroupId;
        public long Size, AccessTime, AccessTimeNanoseconds, ModifiedTime, ModifiedTimeNanoseconds;
        public long ChangeTime, ChangeTimeNanoseconds, BirthTime, BirthTimeNanoseconds;
        public long Device, SpecialDevice, Inode;
        public uint UserFlags;
    }

    /// <summary>
    /// The Darwin passwd struct has the extra Change, Class and Expire fields, so it needs its own
    /// layout.
    /// </summary>
    private struct DarwinPasswd
    {
        public nint Name, Password; public uint UserId, GroupId;
        public long Change; public nint Class, Gecos, HomeDirectory, Shell; public long Expire;
    }

    private struct LinuxPasswd
    {
        public nint Name, Password; public uint UserId, GroupId;
        public nint Gecos, HomeDirectory, Shell;
    }

    private struct NativeGroup { public nint Name, Password; public uint GroupId; public nint Members; }
}
