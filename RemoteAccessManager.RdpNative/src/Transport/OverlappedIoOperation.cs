/*
 * Holds the native resources for one overlapped Win32 read or write: a reference on the file
 * handle, a pinned buffer and an unmanaged OVERLAPPED block whose event field is set to the
 * caller's event. The three pointer properties are handed to native I/O calls, and Dispose frees
 * the block and unpins the buffer, so it must come after the operation completes.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RemoteAccessManager.RdpNative.Transport;

internal sealed class OverlappedIoOperation : IDisposable
{
    private readonly SafeFileHandle _handle;
    private bool _handleRetained;
    private GCHandle _bufferPin;
    private nint _overlapped;

    public OverlappedIoOperation(SafeFileHandle handle, byte[] buffer, nint eventHandle)
    {
        _handle = handle;

        try
        {
            // AddRef stops the handle from closing during pending I/O; _handleRetained is true
            // only on success, so Dispose releases exactly once.
            _handle.DangerousAddRef(ref _handleRetained);
            _bufferPin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            _overlapped = Marshal.AllocHGlobal(Marshal.SizeOf<NativeOverlappedIo>());
            Marshal.StructureToPtr(new NativeOverlappedIo { EventHandle = eventHandle }, _overlapped, false);
        }
        catch
        {
            // Dispose checks each resource, so a partial failure frees only what was acquired.
            Dispose();
            throw;
        }
    }

    public nint FileHandle => _handle.DangerousGetHandle();

    public nint BufferPointer => _bufferPin.AddrOfPinnedObject();

    public nint OverlappedPointer => _overlapped;

    public void Dispose()
    {
        if (_overlapped != nint.Zero)
        {
            Marshal.FreeHGlobal(_overlapped);
            _overlapped = nint.Zero;
        }

        if (_bufferPin.IsAllocated)
        {
            _bufferPin.Free();
        }

        if (_handleRetained)
        {
            _handleRetained = false;
            _handle.DangerousRelease();
        }
    }

    private struct NativeOverlappedIo
    {
        public nint InternalLow;

        public nint InternalHigh;

        public uint Offset;

        public uint OffsetHigh;

        public nint EventHandle;
    }
}
