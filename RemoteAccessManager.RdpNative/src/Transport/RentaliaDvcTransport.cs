using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RemoteAccessManager.RdpNative.Transport;

/// <summary>
/// The agent's end of the RENTALIA dynamic virtual channel of the current remote-desktop session, on the Windows WTS
/// virtual-channel API: reads strip the CHANNEL_PDU headers, writes carry whole RENTALIA frames.
/// </summary>
public sealed class RentaliaDvcTransport : IRentaliaDvcSessionTransport
{
    private const string ChannelName = "RENTALIA";
    private const int ReadBufferLength = 64 * 1024;
    private static readonly TimeSpan OpenRetryDelay = TimeSpan.FromSeconds(2);

    private readonly RentaliaDvcPduDecoder _decoder = new();
    private nint _channel;
    private SafeFileHandle? _file;

    public RentaliaDvcTransport()
    {
        Status = OperatingSystem.IsWindows() && NativeLibrary.TryLoad("wtsapi32.dll", out _)
            ? new RentaliaDvcAdapterStatus { IsAvailable = true, State = RentaliaDvcChannelState.Closed, Message = "The RENTALIA channel is not open yet." }
            : new RentaliaDvcAdapterStatus { Message = "The RENTALIA dynamic virtual channel needs the Windows WTS virtual-channel API (wtsapi32.dll), which this system does not have." };
    }

    public RentaliaDvcAdapterStatus Status { get; private set; }

    public event EventHandler<RentaliaDvcAdapterStatus>? StatusChanged;

    public async Task WaitForOpenAsync(CancellationToken cancellationToken)
    {
        if (!Status.IsAvailable)
        {
            throw new PlatformNotSupportedException(Status.Message);
        }

        SetStatus(RentaliaDvcChannelState.Connecting, $"Opening the {ChannelName} dynamic virtual channel.");
        while (true)
        {
            var channel = NativeMethods.WTSVirtualChannelOpenEx(NativeMethods.CurrentSession, ChannelName, NativeMethods.ChannelOptionDynamic);
            if (channel != 0)
            {
                try
                {
                    _file = QueryFileHandle(channel);
                    _channel = channel;
                    _decoder.Reset();
                    SetStatus(RentaliaDvcChannelState.Open, $"The {ChannelName} dynamic virtual channel is open.");
                    return;
                }
                catch
                {
                    NativeMethods.WTSVirtualChannelClose(channel);
                    throw;
                }
            }

            SetStatus(RentaliaDvcChannelState.Connecting, $"The client has not opened {ChannelName} yet (error {Marshal.GetLastPInvokeError()}); retrying.");
            await Task.Delay(OpenRetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    public async ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        var buffer = data.ToArray();
        for (var written = 0; written < buffer.Length;)
        {
            var pending = buffer[written..];
            written += await RunOverlappedAsync(pending, operation =>
                NativeMethods.WriteFile(operation.FileHandle, operation.BufferPointer, (uint)pending.Length, 0, operation.OverlappedPointer), cancellationToken).ConfigureAwait(false);
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> ReceiveAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var buffer = new byte[ReadBufferLength];
        while (true)
        {
            int read;
            try
            {
                read = await RunOverlappedAsync(buffer, operation =>
                    NativeMethods.ReadFile(operation.FileHandle, operation.BufferPointer, (uint)buffer.Length, 0, operation.OverlappedPointer), cancellationToken).ConfigureAwait(false);
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode is NativeMethods.ErrorBrokenPipe or NativeMethods.ErrorNoData)
            {
                read = 0;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                SetStatus(RentaliaDvcChannelState.Faulted, $"Reading {ChannelName} failed: {exception.Message}");
                throw;
            }

            if (read == 0)
            {
                SetStatus(RentaliaDvcChannelState.Closed, $"The client closed {ChannelName}.");
                yield break;
            }

            foreach (var payload in _decoder.Feed(buffer.AsMemory(0, read)))
            {
                yield return payload;
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        if (_file is not null)
        {
            NativeMethods.CancelIoEx(_file.DangerousGetHandle(), 0);
            _file.Dispose();
            _file = null;
        }

        if (_channel != 0)
        {
            NativeMethods.WTSVirtualChannelClose(_channel);
            _channel = 0;
            SetStatus(RentaliaDvcChannelState.Closed, $"{ChannelName} was closed by the agent.");
        }

        return ValueTask.CompletedTask;
    }

    private static SafeFileHandle QueryFileHandle(nint channel)
    {
        if (!NativeMethods.WTSVirtualChannelQuery(channel, NativeMethods.VirtualFileHandle, out var buffer, out _))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        }

        try
        {
            var process = NativeMethods.GetCurrentProcess();
            if (!NativeMethods.DuplicateHandle(process, Marshal.ReadIntPtr(buffer), process, out var duplicate, 0, false, NativeMethods.DuplicateSameAccess))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            return new SafeFileHandle(duplicate, ownsHandle: true);
        }
        finally
        {
            NativeMethods.WTSFreeMemory(buffer);
        }
    }

    private async Task<int> RunOverlappedAsync(byte[] buffer, Func<OverlappedIoOperation, bool> start, CancellationToken cancellationToken)
    {
        var file = _file ?? throw new InvalidOperationException($"{ChannelName} is not open.");
        using var completed = new ManualResetEvent(false);
        using var operation = new OverlappedIoOperation(file, buffer, completed.SafeWaitHandle.DangerousGetHandle());
        if (!start(operation) && Marshal.GetLastPInvokeError() is var error && error != NativeMethods.ErrorIoPending)
        {
            throw new Win32Exception(error);
        }

        var signalled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var wait = ThreadPool.RegisterWaitForSingleObject(completed, (_, _) => signalled.TrySetResult(), null, Timeout.Infinite, executeOnlyOnce: true);
        try
        {
            using (cancellationToken.Register(() => NativeMethods.CancelIoEx(operation.FileHandle, operation.OverlappedPointer)))
            {
                await signalled.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            wait.Unregister(null);
        }

        if (!NativeMethods.GetOverlappedResult(operation.FileHandle, operation.OverlappedPointer, out var transferred, false))
        {
            var failure = Marshal.GetLastPInvokeError();
            cancellationToken.ThrowIfCancellationRequested();
            throw new Win32Exception(failure);
        }

        return (int)transferred;
    }

    private void SetStatus(RentaliaDvcChannelState state, string message)
    {
        Status = Status with { State = state, Message = message };
        StatusChanged?.Invoke(this, Status);
    }

    private static class NativeMethods
    {
        public const uint CurrentSession = uint.MaxValue;
        public const uint ChannelOptionDynamic = 0x00000001;
        public const int VirtualFileHandle = 1;
        public const uint DuplicateSameAccess = 0x00000002;
        public const int ErrorBrokenPipe = 109;
        public const int ErrorNoData = 232;
        public const int ErrorIoPending = 997;

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)]
        public static extern nint WTSVirtualChannelOpenEx(uint sessionId, string virtualName, uint flags);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSVirtualChannelQuery(nint channel, int virtualClass, out nint buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(nint memory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSVirtualChannelClose(nint channel);

        [DllImport("kernel32.dll")]
        public static extern nint GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DuplicateHandle(nint sourceProcess, nint sourceHandle, nint targetProcess, out nint targetHandle, uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint options);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReadFile(nint file, nint buffer, uint length, nint bytesRead, nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WriteFile(nint file, nint buffer, uint length, nint bytesWritten, nint overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetOverlappedResult(nint file, nint overlapped, out uint transferred, [MarshalAs(UnmanagedType.Bool)] bool wait);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CancelIoEx(nint file, nint overlapped);
    }
}
