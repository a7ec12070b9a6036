/*
 * Declares the bridge library's channel entry points. Each one takes a session lease, so the
 * native session cannot be destroyed while a call is in progress. Return codes are passed through
 * unchanged.
 */
using System.Runtime.InteropServices;

namespace RemoteAccessManager.RdpNative.Interop;

public static class RentaliaNativeMethods
{
    internal const string LibraryName = "ramfreerdpbridge";
    internal const string LibraryFileStem = "libramfreerdpbridge";

    /// <summary>
    /// The callback is marshalled to a function pointer that does not keep the delegate alive after
    /// the call returns. The caller must hold a reference for as long as native code may still
    /// invoke it.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rentalia_attach_channel")]
    public static extern int AttachChannel(
        SafeRamRdpSessionHandleLease rdpSession,
        RentaliaChannelStateCallback onState,
        nint user);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rentalia_detach_channel")]
    public static extern void DetachChannel(SafeRamRdpSessionHandleLease rdpSession);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rentalia_read")]
    private static extern int ReadNative(
        SafeRamRdpSessionHandleLease rdpSession,
        [Out] byte[] buffer,
        uint capacity,
        uint timeoutMilliseconds,
        out uint bytesRead);

    /// <summary>
    /// Capacity is always the full array length, so a 4096-byte buffer is passed as 4096. bytesRead
    /// reports how many bytes were filled.
    /// </summary>
    public static int Read(
        SafeRamRdpSessionHandleLease rdpSession,
        byte[] buffer,
        uint timeoutMilliseconds,
        out uint bytesRead)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        return ReadNative(rdpSession, buffer, (uint)buffer.Length, timeoutMilliseconds, out bytesRead);
    }

    /// <summary>
    /// data is a raw pointer, so the caller must pin or own that memory for the duration of the
    /// call.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rentalia_send")]
    public static extern int Send(
        SafeRamRdpSessionHandleLease rdpSession,
        nint data,
        uint length);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "rentalia_is_open")]
    public static extern int IsOpen(SafeRamRdpSessionHandleLease rdpSession);
}

/// <summary>
/// Cdecl must match the calling convention the native side uses to invoke the callback.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void RentaliaChannelStateCallback(nint user, int state, nint message);
