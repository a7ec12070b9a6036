/*
 * Wraps a native RDP session pointer so that it is destroyed through ram_rdp_session_destroy, and
 * hands out lease handles that keep it alive while native calls use it. AcquireLease adds a
 * reference to the owning handle and wraps the same pointer in a lease, and releasing that lease
 * drops the reference. The runtime's SafeHandle counting runs the owner's ReleaseHandle only after
 * the owner is disposed and every outstanding lease is released.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RemoteAccessManager.RdpNative.Interop;

public sealed class SafeRamRdpSessionHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private SafeRamRdpSessionHandle()
        : base(ownsHandle: true)
    {
    }

    public SafeRamRdpSessionHandleLease AcquireLease()
    {
        var acquired = false;
        DangerousAddRef(ref acquired);
        // No lease is issued unless the reference was added, so a closed session is never handed
        // to native code.
        if (!acquired)
        {
            throw new ObjectDisposedException(nameof(SafeRamRdpSessionHandle));
        }

        try
        {
            return new SafeRamRdpSessionHandleLease(this, DangerousGetHandle());
        }
        catch
        {
            // Undoes the added reference when building the lease fails; otherwise the count would
            // never reach zero and the session would never be destroyed.
            DangerousRelease();
            throw;
        }
    }

    protected override bool ReleaseHandle()
    {
        try
        {
            RamRdpSessionLifetimeNativeMethods.Destroy(handle);
            return true;
        }
        catch
        {
            // Returning false reports a failed release to the runtime instead of letting an
            // exception escape from disposal or finalization.
            return false;
        }
    }
}

public sealed class SafeRamRdpSessionHandleLease : SafeHandleZeroOrMinusOneIsInvalid
{
    private SafeRamRdpSessionHandle? _owner;

    internal SafeRamRdpSessionHandleLease(SafeRamRdpSessionHandle owner, nint nativeHandle)
        : base(ownsHandle: true)
    {
        _owner = owner;
        SetHandle(nativeHandle);
    }

    protected override bool ReleaseHandle()
    {
        // Zeroes the copied pointer because the native session belongs to the owner, not the
        // lease.
        handle = 0;
        // The exchange clears the owner field, so the owner's count is decremented at most once.
        Interlocked.Exchange(ref _owner, null)?.DangerousRelease();
        return true;
    }
}

internal static class RamRdpSessionLifetimeNativeMethods
{
    [DllImport(RentaliaNativeMethods.LibraryName, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, EntryPoint = "ram_rdp_session_destroy")]
    internal static extern void Destroy(nint session);
}
